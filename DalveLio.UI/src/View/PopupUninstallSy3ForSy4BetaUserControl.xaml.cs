/*
 * Content for a confirmation dialog that the dialog host fills and closes through
 * ICanRecieveDialogParameter and ICanCloseDialog. The host sets DialogParameter and
 * CloseDialogCallback. On Loaded, the parameter (expected to be a string) is inserted as parameter
 * 0 into three localized text elements. Each button first raises its public event and then reports
 * Cancel or Continue through the callback. The button captions can be replaced through two
 * dependency properties that copy their value into the named buttons.
 */
namespace DalveLio.UI.View
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    using DalveLio.UI.Navigation;


    public partial class PopupUninstallSy3ForSy4BetaUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        public event EventHandler CancelButtonClicked;
        public event EventHandler ContinueButtonClicked;

        public CloseDialogDelegate CloseDialogCallback { get; set; }
        public object? DialogParameter { get; set; }

        public PopupUninstallSy3ForSy4BetaUserControl()
        {
            InitializeComponent();
            this.Loaded += PopupUninstallSy3ForSy4BetaUserControl_Loaded;
        }

        private void PopupUninstallSy3ForSy4BetaUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // DialogParameter must be set before Loaded. A non-string value becomes null here. The
            // title receives the string as given, while the two body texts receive it with the
            // first letter upper-cased.
            UI.Language.Attached.Text.SetParameter0(Sy4WanringTitle, DialogParameter as string);
            UI.Language.Attached.Text.SetParameter0(Sy4WanringText421, UI.Language.Attached.Text.ToUpperFirstLetter(DialogParameter as string));
            UI.Language.Attached.Text.SetParameter0(Sy4WanringText311, UI.Language.Attached.Text.ToUpperFirstLetter(DialogParameter as string));
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Event listeners run before the dialog is closed. Either member may be unset, so both
            // calls use null-conditional invocation.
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
        /// With only a callback in the metadata, the default is null. Because the callback runs
        /// only on change, the caption defined in the XAML stays until this property is actually
        /// set.
        /// </summary>
        public static readonly DependencyProperty CancelButtonTextProperty =
            DependencyProperty.Register("CancelButtonText", typeof(string), typeof(PopupUninstallSy3ForSy4BetaUserControl), new PropertyMetadata(CancelButtonText_Changed));

        public static readonly DependencyProperty ContinueButtonTextProperty =
            DependencyProperty.Register("ContinueButtonText", typeof(string), typeof(PopupUninstallSy3ForSy4BetaUserControl), new PropertyMetadata(ContinueButtonText_Changed));

        private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy3ForSy4BetaUserControl)?.OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }
        /// <summary>
        /// Because this method is virtual, a derived control can route the caption elsewhere. The
        /// old value is ignored.
        /// </summary>
        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            errorCancelButton.Content = newValue;
        }

        private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy3ForSy4BetaUserControl)?.OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }
        protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
        {
            errorContinueButton.Content = newValue;
        }

    }
}
