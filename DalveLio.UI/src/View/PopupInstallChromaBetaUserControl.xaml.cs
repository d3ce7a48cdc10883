/*
 * Dialog content that asks the user to continue or cancel. When it loads, it puts the dialog
 * parameter string into its title and body text. Each button raises its own event and then reports
 * a UserActionResult through CloseDialogCallback. Two dependency properties supply the button
 * captions and copy each new value onto the matching button.
 */
using DalveLio.UI.Language.Attached;
using DalveLio.UI.Navigation;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace DalveLio.UI.View
{
    /// <summary>
    /// Interaction logic for PopupInstallChromaBetaUserControl.xaml
    /// </summary>
    public partial class PopupInstallChromaBetaUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        public event EventHandler CancelButtonClicked;
        public event EventHandler ContinueButtonClicked;
        public CloseDialogDelegate CloseDialogCallback { get; set; }
        public object DialogParameter { get; set; }

        public PopupInstallChromaBetaUserControl()
        {
            InitializeComponent();
            // The parameter is read on Loaded, not in the constructor, so DialogParameter may be
            // assigned after construction as long as that happens before the control is shown.
            Loaded += PopupInstallChromaBetaUserControl_Loaded;
        }

        private void PopupInstallChromaBetaUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A parameter that is not a string reaches SetParameter0 as null.
            Text.SetParameter0(this.Sy4WanringTitle, this.DialogParameter as string);
            Text.SetParameter0(this.Sy4WanringText421, Text.ToUpperFirstLetter(this.DialogParameter as string));
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The event fires before the close callback, so subscribers run while the dialog is
            // still open.
            this.CancelButtonClicked?.Invoke(sender, e);
            this.CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            this.ContinueButtonClicked?.Invoke(sender, e);
            this.CloseDialogCallback?.Invoke(UserActionResult.Continue);
        }

        /// <summary>
        /// Captions reach the button only through the change callback, so the button keeps its own
        /// content until a value is set.
        /// </summary>
        public static readonly DependencyProperty CancelButtonTextProperty =
            DependencyProperty.Register("CancelButtonText", typeof(string), typeof(PopupInstallChromaBetaUserControl), new PropertyMetadata(CancelButtonText_Changed));

        public static readonly DependencyProperty ContinueButtonTextProperty =
            DependencyProperty.Register("ContinueButtonText", typeof(string), typeof(PopupInstallChromaBetaUserControl), new PropertyMetadata(ContinueButtonText_Changed));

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

        /// <summary>
        /// Hands the change to the instance's virtual method, so a subclass can override how the
        /// caption is applied.
        /// </summary>
        private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupInstallChromaBetaUserControl).OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        /// <summary>
        /// Writes the new value directly into the button's Content; the old value is not used.
        /// </summary>
        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            this.errorCancelButton.Content = newValue;
        }

        private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupInstallChromaBetaUserControl).OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
        {
            this.errorContinueButton.Content = newValue;
        }
    }
}
