/*
 * Content for the confirmation dialog, with the same layout of members as the previous control.
 * The dialog host supplies DialogParameter, expected to be a string, and the CloseDialogCallback.
 * On Loaded, that string becomes parameter 0 of the localized title and of two body texts. Cancel
 * and Continue each raise their own event first and then close the dialog by passing
 * UserActionResult to the callback. Two string dependency properties override the button captions
 * by writing directly to the buttons' Content.
 */
namespace DalveLio.UI.View
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    using DalveLio.UI.Navigation;


    public partial class PopupUninstallSy4ForSy4BetaUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        public event EventHandler CancelButtonClicked;
        public event EventHandler ContinueButtonClicked;

        public CloseDialogDelegate CloseDialogCallback { get; set; }
        public object? DialogParameter { get; set; }
        public PopupUninstallSy4ForSy4BetaUserControl()
        {
            InitializeComponent();
            this.Loaded += PopupUninstallSy4ForSy4BetaUserControl_Loaded;

        }

        private void PopupUninstallSy4ForSy4BetaUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs only once per Loaded, so a DialogParameter changed afterwards is not
            // shown. The body texts get the value with its first letter upper-cased, and the title
            // gets it unchanged.
            UI.Language.Attached.Text.SetParameter0(Sy4WanringTitle, DialogParameter as string);
            UI.Language.Attached.Text.SetParameter0(Sy4WanringText421, UI.Language.Attached.Text.ToUpperFirstLetter(DialogParameter as string));
            UI.Language.Attached.Text.SetParameter0(Sy4WanringText311, UI.Language.Attached.Text.ToUpperFirstLetter(DialogParameter as string));

        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The event goes out before the dialog closes. A missing subscriber or a missing
            // callback is simply skipped.
            CancelButtonClicked?.Invoke(sender, e);
            CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            ContinueButtonClicked?.Invoke(sender, e);
            CloseDialogCallback?.Invoke(UserActionResult.Continue);
        }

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
        /// The default is null and there is no coercion. The XAML caption remains until this
        /// property changes, and clearing it writes null into the button.
        /// </summary>
        public static readonly DependencyProperty CancelButtonTextProperty =
            DependencyProperty.Register("CancelButtonText", typeof(string), typeof(PopupUninstallSy4ForSy4BetaUserControl), new PropertyMetadata(CancelButtonText_Changed));

        public static readonly DependencyProperty ContinueButtonTextProperty =
            DependencyProperty.Register("ContinueButtonText", typeof(string), typeof(PopupUninstallSy4ForSy4BetaUserControl), new PropertyMetadata(ContinueButtonText_Changed));

        private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy4ForSy4BetaUserControl)?.OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }
        /// <summary>
        /// This method is virtual so subclasses can change where the caption goes. Only the new
        /// value is used.
        /// </summary>
        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            errorCancelButton.Content = newValue;
        }

        private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy4ForSy4BetaUserControl)?.OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }
        protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
        {
            errorContinueButton.Content = newValue;
        }

    }
}
