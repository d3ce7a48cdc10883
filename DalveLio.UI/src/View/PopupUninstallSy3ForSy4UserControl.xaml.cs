/*
 * Confirmation dialog content that takes a string in DialogParameter and, when loaded, feeds it as
 * parameter 0 into two text elements, the second after Text.ToUpperFirstLetter. Two string
 * dependency properties set the cancel and continue button captions through their change
 * callbacks. Each button raises its public event and then closes the dialog through
 * CloseDialogCallback with Cancel or Continue.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DalveLio.UI.Language.Attached;
using DalveLio.UI.Navigation;

namespace DalveLio.UI.View
{
    /// <summary>
    ///PopupUninstallSy3ForSy4UserControl.xaml 的交互逻辑
    /// </summary>
    public partial class PopupUninstallSy3ForSy4UserControl : UserControl,
        ICanRecieveDialogParameter, ICanCloseDialog
    {
        public event EventHandler CancelButtonClicked;

        public event EventHandler ContinueButtonClicked;


        /// <summary>
        /// Starts as null; a caption is written to errorCancelButton only once a different value is
        /// set, so until then the button keeps its XAML content.
        /// </summary>
        public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register(
            nameof(CancelButtonText),
            typeof(string),
            typeof(PopupUninstallSy3ForSy4UserControl),
            new PropertyMetadata(CancelButtonText_Changed));

        public static readonly DependencyProperty ContinueButtonTextProperty = DependencyProperty.Register(
            nameof(ContinueButtonText),
            typeof(string),
            typeof(PopupUninstallSy3ForSy4UserControl),
            new PropertyMetadata(ContinueButtonText_Changed));

        /// <summary>
        /// Invoked after the matching button event; if it is left null, clicks raise only the
        /// events.
        /// </summary>
        public CloseDialogDelegate CloseDialogCallback { get; set; }

        public object DialogParameter { get; set; }

        public PopupUninstallSy3ForSy4UserControl() 
        {
            InitializeComponent();
            this.Loaded += PopupUninstallSy3UserControl_Loaded;
        }

        /// <summary>
        /// The as cast gives null when DialogParameter is not a string; the title gets that value
        /// unchanged and the text gets it after Text.ToUpperFirstLetter.
        /// </summary>
        private void PopupUninstallSy3UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Text.SetParameter0(Sy4WanringTitle, this.DialogParameter as string);
            Text.SetParameter0(Sy4WanringText311, Text.ToUpperFirstLetter(DialogParameter as string));
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelButtonClicked?.Invoke(sender, e);
            CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        /// <summary>
        /// Raises ContinueButtonClicked before reporting UserActionResult.Continue, so subscribers
        /// run before the close callback.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            ContinueButtonClicked?.Invoke(sender, e);
            CloseDialogCallback?.Invoke(UserActionResult.Continue);
        }

        public string CancelButtonText
        {
            get { return (string)GetValue(CancelButtonTextProperty); }
            set { SetValue(CancelButtonTextProperty, value); }
        }

        public string ContinueButtonText
        {
            get { return (string)GetValue(ContinueButtonTextProperty); }
            set { SetValue(ContinueButtonTextProperty, value); }
        }

        /// <summary>
        /// As in the error dialog, forwards to the virtual handler, which writes the caption into
        /// errorCancelButton.
        /// </summary>
        private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy3ForSy4UserControl)?.OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            errorCancelButton.Content = newValue;
        }

        private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupUninstallSy3ForSy4UserControl)?.OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnContinueButtonTextChanged(string	 oldValue, string newValue)
        {
            errorContinueButton.Content = newValue;
        }


    }
}
