/*
 * Error dialog content that copies the fields of an ErrorPopupParameters, passed in
 * DialogParameter, into dependency properties when the control loads. Each property's change
 * callback forwards to a protected virtual method that pushes the value into a named XAML element.
 * The targets are text blocks, button captions and a localisation key, and for ErrorType the
 * border colour, icon, title colour and continue-button look. The two button handlers first raise
 * a public event and then report Cancel or Continue through CloseDialogCallback, so subscribers
 * run before the close callback. A hyperlink hands the configured customer support URL to a launch
 * helper.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DalveLio.Core.Common;
using DalveLio.Core.Install;
using DalveLio.UI.Language.Attached;
using DalveLio.UI.Navigation;

namespace DalveLio.UI.View
{
    /// <summary>
    /// PopupErrorUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class PopupErrorUserControl : UserControl, ICanRecieveDialogParameter, ICanCloseDialog
    {
        /// <summary>
        /// Raised by CancelButton_Click with the clicked button as sender, before
        /// CloseDialogCallback is invoked.
        /// </summary>
        public event EventHandler CancelButtonClicked;

        public event EventHandler ContinueButtonClicked;

        /// <summary>
        /// Read once in the Loaded handler, so it must be set before the control loads; later
        /// changes to it are not picked up.
        /// </summary>
        public object DialogParameter { get; set; }

        public CloseDialogDelegate CloseDialogCallback { get; set; }

        public PopupErrorUserControl()
        {
            InitializeComponent();
            this.Loaded += ErrorPopupUserControl_Loaded;
        }

        /// <summary>
        /// Fields go through the dependency property setters rather than straight to the elements,
        /// so the change callbacks do the display work. WPF fires a callback only when the value
        /// differs: a null string on a property still at its null default leaves the element's XAML
        /// text in place, and an ErrorType equal to the current value (initially the enum's zero
        /// value) applies no colours or icon.
        /// </summary>
        private void ErrorPopupUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var param = this.DialogParameter as ErrorPopupParameters;
            if (param == null)
            {
                return;
            }
            // ErrorMessageErorCode on the parameter feeds ErrorMessageErrorCode here.
            ErrorTitle = param.ErrorTitle;
            ErrorMessage1 = param.ErrorMessage1;
            ErrorMessage2 = param.ErrorMessage2;
            ErrorMessageErrorCode = param.ErrorMessageErorCode;
            ErrorMessage3 = param.ErrorMessage3;
            ErrorMessage4Key = param.ErrorMessage4Key;
            CancelButtonText = param.CancelButtonText;
            ContinueButtonText = param.ContinueButtonText;
            ErrorType = param.ErrorType;

            // Enlarges the dialog to 700 by 400 device-independent units when IsShowDevice is set;
            // otherwise the XAML size stays.
            if (param.IsShowDevice)
            {
                this.Width = 700;
                this.Height = 400;
            }
        }

        /// <summary>
        /// Its change callback restyles the dialog; with no default given, the property starts at
        /// the enum's zero value.
        /// </summary>
        public static readonly DependencyProperty ErrorTypeProperty = DependencyProperty.Register(
            nameof(ErrorType),
            typeof(ErrorPopupType),
            typeof(PopupErrorUserControl),
            new PropertyMetadata(ErrorType_Changed));

        /// <summary>
        /// Registered with no change callback, so setting it does not touch errorIcon;
        /// OnErrorTypeChanged sets errorIcon.Source directly instead.
        /// </summary>
        public static readonly DependencyProperty ErrorIconProperty = DependencyProperty.Register(
            nameof(ErrorIcon),
            typeof(ImageSource),
            typeof(PopupErrorUserControl));

        public static readonly DependencyProperty ErrorTitleProperty = DependencyProperty.Register(
            nameof(ErrorTitle),
            typeof(string),
            typeof(PopupErrorUserControl),
            new PropertyMetadata(ErrorTitle_Changed));

        public static readonly DependencyProperty ErrorMessage1Property = DependencyProperty.Register(
            nameof(ErrorMessage1),
            typeof(string),
            typeof(PopupErrorUserControl),
            new PropertyMetadata(ErrorMessage1_Changed));

        public static readonly DependencyProperty ErrorMessage2Property = DependencyProperty.Register(
            nameof(ErrorMessage2),
            typeof(string),
            typeof(PopupErrorUserControl),
            new PropertyMetadata(ErrorMessage2_Changed));

        /// <summary>
        /// Paired with the callback ErrorMessageErrorCdoe_Changed, which writes into the
        /// errorMessageErrorCode text block.
        /// </summary>
        public static readonly DependencyProperty ErrorMessageErrorCodeProperty = DependencyProperty.Register(
            nameof(ErrorMessageErrorCode),
            typeof(string),
            typeof(PopupErrorUserControl),
            new PropertyMetadata(ErrorMessageErrorCdoe_Changed));

        public static readonly DependencyProperty ErrorMessage3Property = DependencyProperty.Register(
            nameof(ErrorMessage3),
            typeof(string),
            typeof(PopupErrorUserControl),
            new PropertyMetadata(ErrorMessage3_Changed));

        /// <summary>
        /// Holds a key rather than display text; see OnErrorMessage4KeyChanged.
        /// </summary>
        public static readonly DependencyProperty ErrorMessage4KeyProperty = DependencyProperty.Register(
            nameof(ErrorMessage4Key),
            typeof(string),
            typeof(PopupErrorUserControl),
            new PropertyMetadata(ErrorMessage4Key_Changed));

        public static readonly DependencyProperty CancelButtonTextProperty = DependencyProperty.Register(
            nameof(CancelButtonText),
            typeof(string),
            typeof(PopupErrorUserControl),
            new PropertyMetadata(CancelButtonText_Changed));

        public static readonly DependencyProperty ContinueButtonTextProperty = DependencyProperty.Register(
            nameof(ContinueButtonText),
            typeof(string),
            typeof(PopupErrorUserControl),
            new PropertyMetadata(ContinueButtonText_Changed));

        public ErrorPopupType ErrorType
        {
            get => (ErrorPopupType)GetValue(ErrorTypeProperty);
            set => SetValue(ErrorTypeProperty, value);
        }

        public ImageSource ErrorIcon
        {
            get => (ImageSource)GetValue(ErrorIconProperty);
            set => SetValue(ErrorIconProperty, value);
        }

        public string ErrorTitle
        {
            get => (string)GetValue(ErrorTitleProperty);
            set => SetValue(ErrorTitleProperty, value);
        }

        public string ErrorMessage1
        {
            get => (string)GetValue(ErrorMessage1Property);
            set => SetValue(ErrorMessage1Property, value);
        }

        public string ErrorMessage2
        {
            get => (string)GetValue(ErrorMessage2Property);
            set => SetValue(ErrorMessage2Property, value);
        }

        public string ErrorMessageErrorCode
        {
            get => (string)GetValue(ErrorMessageErrorCodeProperty);
            set => SetValue(ErrorMessageErrorCodeProperty, value);
        }

        public string ErrorMessage3
        {
            get => (string)GetValue(ErrorMessage3Property);
            set => SetValue(ErrorMessage3Property, value);
        }

        public string ErrorMessage4Key
        {
            get => (string)GetValue(ErrorMessage4KeyProperty);
            set => SetValue(ErrorMessage4KeyProperty, value);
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

        private static void ErrorType_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl)?.OnErrorTypeChanged((ErrorPopupType)e.OldValue, (ErrorPopupType)e.NewValue);
        }

        /// <summary>
        /// Applies one of three visual schemes by ErrorType group; types not listed leave the
        /// current look unchanged. Each case sets only some properties, so earlier settings carry
        /// over: going from a Red type to a Yellow one keeps the critical button style, because
        /// only the Green case resets Style to null, and the Red case leaves IsDefault as it was.
        /// </summary>
        protected virtual void OnErrorTypeChanged(ErrorPopupType oldValue, ErrorPopupType newValue)
        {
            switch (newValue)
            {
                case ErrorPopupType.YellowServerUnavailable:
                case ErrorPopupType.YellowUnexpectedTimeout:
                case ErrorPopupType.YellowUnknownError:
                    // TryFindResource returns null when the key is absent, and the as cast also
                    // yields null for a resource that is not a SolidColorBrush; either way the
                    // border gets no brush.
                    errorBorder.BorderBrush = Application.Current.TryFindResource("IxtelinWarnBrush") as System.Windows.Media.SolidColorBrush;
                    // Pack URI into the DalveLio.UI assembly, so the image has to be
                    // compiled into that assembly as a resource.
                    errorIcon.Source = new BitmapImage(new Uri("/DalveLio.UI;component/Resources/Images/Icon/icon_warning.png", UriKind.Relative));
                    errorTitle.Foreground = Application.Current.TryFindResource("IxtelinWarnBrush") as System.Windows.Media.SolidColorBrush;
                    // Makes the continue button respond to the Enter key.
                    errorContinueButton.IsDefault = true;
                    break;
                case ErrorPopupType.RedExitWarning:
                case ErrorPopupType.RedExitClearn:
                    errorBorder.BorderBrush = Application.Current.TryFindResource("IxtelinCriticalBrush") as System.Windows.Media.SolidColorBrush;
                    errorIcon.Source = new BitmapImage(new Uri("/DalveLio.UI;component/Resources/Images/Icon/icon_error.png", UriKind.Relative));
                    errorTitle.Foreground = Application.Current.TryFindResource("IxtelinCriticalBrush") as System.Windows.Media.SolidColorBrush;
                    // Red types swap in the filled critical button style but do not set IsDefault.
                    errorContinueButton.Style = Application.Current.TryFindResource("IxtelinButtonFillCriticalStyle") as Style;
                    break;
                case ErrorPopupType.GreenRestartRequired:
                    errorBorder.BorderBrush = Application.Current.TryFindResource("IxtelinAccentBrush") as System.Windows.Media.SolidColorBrush;
                    errorIcon.Source = new BitmapImage(new Uri("/DalveLio.UI;component/Resources/Images/Icon/icon_retry.png", UriKind.Relative));
                    errorTitle.Foreground = Application.Current.TryFindResource("IxtelinAccentBrush") as System.Windows.Media.SolidColorBrush;
                    // Clearing Style lets the button fall back to its implicit or default style,
                    // undoing a critical style set by an earlier Red type.
                    errorContinueButton.Style = null;
                    errorContinueButton.IsDefault = true;
                    break;
            }

        }

        /// <summary>
        /// Same pattern for every string property: cast the sender, unpack the old and new values
        /// and call the virtual handler; the null-conditional skips objects of another type.
        /// </summary>
        private static void ErrorTitle_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl)?.OnErrorTitleChanged((string)e.OldValue, (string)e.NewValue);
        }

        /// <summary>
        /// Writes newValue unchanged into errorTitle; a null shows no text.
        /// </summary>
        protected virtual void OnErrorTitleChanged(string oldValue, string newValue)
        {
            errorTitle.Text = newValue;
        }

        private static void ErrorMessage1_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl)?.OnErrorMessage1Changed((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnErrorMessage1Changed(string oldValue, string newValue)
        {
            errorMessage1.Text = newValue;
        }

        private static void ErrorMessage2_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl)?.OnErrorMessage2Changed((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnErrorMessage2Changed(string oldValue, string newValue)
        {
            errorMessage2.Text = newValue;
        }

        private static void ErrorMessageErrorCdoe_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl)?.OnErrorMessageErrorCodeChanged((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnErrorMessageErrorCodeChanged(string oldValue, string newValue)
        {
            errorMessageErrorCode.Text = newValue;
        }

        private static void ErrorMessage3_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl)?.OnErrorMessage3Changed((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnErrorMessage3Changed(string oldValue, string newValue)
        {
            errorMessage3.Text = newValue;
        }

        private static void ErrorMessage4Key_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl)?.OnErrorMessage4KeyChanged((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnErrorMessage4KeyChanged(string oldValue, string newValue)
        {
            // Passes the key to the Text attached helper from the Language namespace rather than
            // setting errorMessage4's text directly.
            Text.SetTextKey(errorMessage4, newValue);
            // A null or empty key collapses the element so it takes no layout space; any other key
            // shows it.
            errorMessage4.Visibility = !string.IsNullOrEmpty(newValue) ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl)?.OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        /// <summary>
        /// Content takes the string as is, and WPF shows it as the button caption.
        /// </summary>
        protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
        {
            errorCancelButton.Content = newValue;
        }

        private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as PopupErrorUserControl)?.OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);
        }

        protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
        {
            errorContinueButton.Content = newValue;
        }

        /// <summary>
        /// Raises CancelButtonClicked first, then closes with UserActionResult.Cancel; with no
        /// callback assigned, a click only raises the event.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.CancelButtonClicked?.Invoke(sender, e);
            this.CloseDialogCallback?.Invoke(UserActionResult.Cancel);
        }

        /// <summary>
        /// Mirror of CancelButton_Click, reporting UserActionResult.Continue.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            this.ContinueButtonClicked?.Invoke(sender, e);
            this.CloseDialogCallback?.Invoke(UserActionResult.Continue);
        }

        /// <summary>
        /// Hands Config.CustomerSupportUrl to AppLaunchHelper with an empty second argument; the
        /// URL comes from configuration, not from the dialog parameters.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            AppLaunchHelper.StartProcessOnOsLoginUserWithoutElevated(Config.CustomerSupportUrl, "");
        }
    }
}
