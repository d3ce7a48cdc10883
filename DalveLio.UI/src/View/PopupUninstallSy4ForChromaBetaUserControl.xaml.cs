/*
 * Backs a two-button popup whose title and two message lines are filled from one string the host
 * passes in as DialogParameter. The host assigns DialogParameter and CloseDialogCallback, the
 * Loaded handler pushes the string into the three XAML text elements, and each button click raises
 * its public event before reporting Cancel or Continue through the callback. The button captions
 * are dependency properties whose change callbacks copy the text onto the named buttons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DalveLio.UI.Language.Attached;
using DalveLio.UI.Navigation;

namespace DalveLio.UI.View
{
    /// <summary>
    /// Interaction logic for PopupUninstallSy4ForChromaBetaUserControl.xaml
    /// </summary>
    public partial class PopupUninstallSy4ForChromaBetaUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        /// <summary>
        /// Defaults to null; WPF invokes the change callback only when the new value differs from
        /// the stored one.
        /// </summary>
        public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register
                      (
                        "CancelButtonText", typeof(string), typeof(PopupUninstallSy4ForChromaBetaUserControl),
                            new PropertyMetadata(new PropertyChangedCallback(CancelButtonText_Changed))
                      );

        public static readonly DependencyProperty ContinueButtonTextProperty = DependencyProperty.Register
                      (
                        "ContinueButtonText", typeof(string), typeof(PopupUninstallSy4ForChromaBetaUserControl),
                            new PropertyMetadata(new PropertyChangedCallback(ContinueButtonText_Changed))
                      );

        /// <summary>
        /// Both events fire before CloseDialogCallback, with the clicked button passed as sender.
        /// </summary>
        public event EventHandler CancelButtonClicked;
        public event EventHandler ContinueButtonClicked;

        #region ICanRecieveDialogParameter implementation

        /// <summary>
        /// A null callback means clicks raise the events but report no result.
        /// </summary>
        public CloseDialogDelegate CloseDialogCallback { get; set; }
        public object DialogParameter { get; set; }

        #endregion

        #region Constructor

        public PopupUninstallSy4ForChromaBetaUserControl()
        {
            InitializeComponent();
            this.Loaded += PopupUninstallSy4ForChromaBetaUserControl_Loaded;
        }

        /// <summary>
        /// Runs at load time, so DialogParameter must already be set; the as cast yields null for a
        /// missing or non-string parameter, and that null is passed on to every element below.
        /// </summary>
        private void PopupUninstallSy4ForChromaBetaUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            string installingSynapseText = DialogParameter as string;
            Text.SetParameter0(this.Sy4WanringTitle, installingSynapseText);

            // Both message lines receive the string run through Text.ToUpperFirstLetter, unlike
            // the title, which receives it unchanged; the call is repeated for each line, not
            // shared.
            Text.SetParameter0(this.Sy4WanringText421, Text.ToUpperFirstLetter(installingSynapseText));
            Text.SetParameter0(this.Sy4WanringText311, Text.ToUpperFirstLetter(installingSynapseText));
        }

        #endregion Constructor

        #region Private methods

        /// <summary>
        /// Notifies subscribers first, then hands Cancel to the callback.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelButtonClicked?.Invoke(sender, e);
            CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        /// <summary>
        /// Same order as Cancel, with Continue as the result.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            ContinueButtonClicked?.Invoke(sender, e);

            CloseDialogCallback?.Invoke(UserActionResult.Continue);
        }

        #endregion

        #region Properties

        public string CancelButtonText
        {
            get => (string)GetValue(CancelButtonTextProperty);
            set => SetValue(CancelButtonTextProperty, value);
        }

        public string ContinueButtonText
        {
            get => (string)GetValue(ContinueButtonTextProperty);
            set => SetValue(ContinueButtonTextProperty, value);
        }

        #endregion

        #region Properties callbacks

        /// <summary>
        /// Static callback tied to the registration; it forwards to the instance, skipping the call
        /// when d is another type.
        /// </summary>
        private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy4ForChromaBetaUserControl)
                ?.OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        /// <summary>
        /// Virtual so a subclass can override it; this version ignores oldValue and writes newValue
        /// into the button named in the XAML.
        /// </summary>
        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            this.errorCancelButton.Content = newValue;
        }

        /// <summary>
        /// Same routing as the Cancel caption, for the Continue button.
        /// </summary>
        private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy4ForChromaBetaUserControl)
                ?.OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
        {
            this.errorContinueButton.Content = newValue;
        }

        #endregion
    }
}
