/*
 * Shows a promotional image with cancel and continue buttons inside a dialog. When the control has
 * loaded, it reads a CrossPromotionParameters from DialogParameter and copies the image link and
 * both button texts into three dependency properties. Each property's change callback pushes the
 * new value straight into the named image or button element. A button click first raises the
 * matching public event and then calls CloseDialogCallback with Cancel or Continue. Because
 * DialogParameter is read only once, on Loaded, it must be assigned before the control loads.
 */
using DalveLio.UI.Navigation;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DalveLio.UI.View.Controls;
/// <summary>
/// Interaction logic for PopupCrossPromotionUserControl.xaml
/// </summary>
public partial class PopupCrossPromotionUserControl : UserControl, ICanRecieveDialogParameter,ICanCloseDialog
{
    /// <summary>
    /// The metadata sets only a change callback, so the default is null and the image updates
    /// whenever a different URI is assigned.
    /// </summary>
    public static readonly DependencyProperty PromotionImageLinkProperty =
        DependencyProperty.Register(nameof(PromotionImageLink), typeof(Uri), typeof(PopupCrossPromotionUserControl), new PropertyMetadata(PromotionImageLink_Changed));

    public static readonly DependencyProperty CancelButtonTextProperty =
    DependencyProperty.Register(nameof(CancelButtonText), typeof(string), typeof(PopupCrossPromotionUserControl), new PropertyMetadata(CancelButtonText_Changed));

    public static readonly DependencyProperty ContinueButtonTextProperty =
    DependencyProperty.Register(nameof(ContinueButtonText), typeof(string), typeof(PopupCrossPromotionUserControl), new PropertyMetadata(ContinueButtonText_Changed));

    public event EventHandler CancelButtonClicked;
    public event EventHandler ContinueButtonClicked;

    public CloseDialogDelegate CloseDialogCallback { get; set; }
    public object DialogParameter { get; set; }

    public PopupCrossPromotionUserControl()
    {
        InitializeComponent();
        // DialogParameter is read here rather than in the constructor, so it can be assigned after
        // construction; values assigned after Loaded are not applied.
        Loaded += PopupCrossPromotionUserControl_Loaded;
    }

    private void PopupCrossPromotionUserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // If the parameter is null or of another type, the properties keep their current values.
        if (DialogParameter is CrossPromotionParameters popupParameter)
        {
            PromotionImageLink = popupParameter.PromotionImageLink;

            CancelButtonText = popupParameter.CancelButtonText;
            ContinueButtonText = popupParameter.ContinueButtonText;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CancelButtonClicked?.Invoke(sender, e);
        // The event runs before the close request; with no callback set, the event is raised but
        // nothing closes the dialog.
        CloseDialogCallback?.Invoke(UserActionResult.Cancel);
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        ContinueButtonClicked?.Invoke(sender, e);
        CloseDialogCallback?.Invoke(UserActionResult.Continue);
    }

    public Uri PromotionImageLink
    {
        get { return (Uri)GetValue(PromotionImageLinkProperty); }
        set { SetValue(PromotionImageLinkProperty, value); }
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
    /// This static dependency-property callback forwards to the instance's virtual hook, so derived
    /// controls can override how the change is applied.
    /// </summary>
    private static void PromotionImageLink_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as PopupCrossPromotionUserControl)?.PromotionImageLink_Changed((Uri)e.OldValue, (Uri)e.NewValue);
    }

    protected virtual void PromotionImageLink_Changed(Uri oldValue, Uri newValue)
    {
        // Each change replaces the image source with a new BitmapImage built from the new URI.
        crossPromotionImage.Source = new BitmapImage(newValue);
    }

    private static void CancelButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as PopupCrossPromotionUserControl)?.OnCancelButtonTextChanged((string)e.OldValue, (string)e.NewValue);
    }

    protected virtual void OnCancelButtonTextChanged(string oldValue, string newValue)
    {
        // The button content is set in code instead of through a binding, so the XAML button shows
        // this property's text.
        errorCancelButton.Content = newValue;
    }

    private static void ContinueButtonText_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as PopupCrossPromotionUserControl)?.OnContinueButtonTextChanged((string)e.OldValue, (string)e.NewValue);
    }

    protected virtual void OnContinueButtonTextChanged(string oldValue, string newValue)
    {
        errorContinueButton.Content = newValue;
    }
}
