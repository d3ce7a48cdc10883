/*
 * Backs a two-button popup whose title is filled from a string the host passes in as
 * DialogParameter. The host assigns DialogParameter and CloseDialogCallback, the Loaded handler
 * hands the string to Text.SetParameter0 for the title element, and each button click raises its
 * public event and then reports Cancel or Continue through the callback. The button captions are
 * dependency properties whose change callbacks copy the text onto the named buttons.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DalveLio.UI.Language.Attached;
using DalveLio.UI.Navigation;

namespace DalveLio.UI.View
{
    /// <summary>
    /// Interaction logic for PopupUninstallSy4BetaForChromaUserControl.xaml
    /// </summary>
    public partial class PopupUninstallSy4BetaForChromaUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        /// <summary>
        /// No explicit default, so the caption starts as null; the change callback runs only when a
        /// different value is stored, and setting the same text again does nothing.
        /// </summary>
        public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register
                      (
                        "CancelButtonText", typeof(string), typeof(PopupUninstallSy4BetaForChromaUserControl),
                            new PropertyMetadata(new PropertyChangedCallback(CancelButtonText_Changed))
                      );

        public static readonly DependencyProperty ContinueButtonTextProperty = DependencyProperty.Register
                      (
                        "ContinueButtonText", typeof(string), typeof(PopupUninstallSy4BetaForChromaUserControl),
                            new PropertyMetadata(new PropertyChangedCallback(ContinueButtonText_Changed))
                      );

        /// <summary>
        /// Both events are raised before CloseDialogCallback is invoked, with the clicked button as
        /// sender.
        /// </summary>
        public event EventHandler CancelButtonClicked;
        public event EventHandler ContinueButtonClicked;

        #region ICanRecieveDialogParameter implementation

        /// <summary>
        /// Assigned by whoever shows the popup; if it stays null, clicks only raise the events.
        /// </summary>
        public CloseDialogDelegate CloseDialogCallback { get; set; }
        public object DialogParameter { get; set; }

        #endregion

        #region Constructor

        public PopupUninstallSy4BetaForChromaUserControl()
        {
            InitializeComponent();
            this.Loaded += PopupUninstallSy4BetaForChromaUserControl_Loaded;
        }

        /// <summary>
        /// DialogParameter is read here and not in the constructor, so it only has to be set before
        /// the control loads; anything that is not a string turns into null through the as cast.
        /// </summary>
        private void PopupUninstallSy4BetaForChromaUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            string installingSynapseText = DialogParameter as string;
            // Only the title takes the parameter in this popup; no message line is given it.
            Text.SetParameter0(this.Sy4WanringTitle, installingSynapseText);
        }

        #endregion Constructor

        #region Private methods

        /// <summary>
        /// The event goes out first, then the Cancel result is passed to the callback.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelButtonClicked?.Invoke(sender, e);
            CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        /// <summary>
        /// Same order as Cancel, but the callback receives Continue.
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
        /// Static callback from the property metadata; the as cast plus ?. skips the call when d is
        /// some other type.
        /// </summary>
        private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy4BetaForChromaUserControl)
                ?.OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        /// <summary>
        /// oldValue is unused here; the new caption lands directly in the button named in the XAML,
        /// which exists once InitializeComponent has run in the constructor.
        /// </summary>
        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            this.errorCancelButton.Content = newValue;
        }

        private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy4BetaForChromaUserControl)
                ?.OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
        {
            this.errorContinueButton.Content = newValue;
        }

        #endregion
    }
}
