using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DalveLio.UI.Language.Service;

namespace DalveLio.UI.Language.Attached;

/// <summary>
/// Gives an element its text from the language resource: TextKey names the text and Parameter0
/// fills its {0}. The text goes to a TextBlock's or a Run's Text, or to a ContentControl's
/// Content, and is looked up again whenever either property changes.
/// </summary>
public static class Text
{
    public static readonly DependencyProperty TextKeyProperty = DependencyProperty.RegisterAttached(
        "TextKey", typeof(string), typeof(Text), new PropertyMetadata(null, OnTextChanged));

    public static readonly DependencyProperty Parameter0Property = DependencyProperty.RegisterAttached(
        "Parameter0", typeof(string), typeof(Text), new PropertyMetadata(null, OnTextChanged));

    public static string GetTextKey(DependencyObject element)
    {
        return (string)element.GetValue(TextKeyProperty);
    }

    public static void SetTextKey(DependencyObject element, string value)
    {
        element.SetValue(TextKeyProperty, value);
    }

    public static string GetParameter0(DependencyObject element)
    {
        return (string)element.GetValue(Parameter0Property);
    }

    public static void SetParameter0(DependencyObject element, string value)
    {
        element.SetValue(Parameter0Property, value);
    }

    /// <summary>
    /// "synapse" gives "Synapse". Null or empty comes back as it is.
    /// </summary>
    public static string ToUpperFirstLetter(string text)
    {
        return string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text.Substring(1);
    }

    /// <summary>
    /// A parameter not set yet fills {0} with nothing.
    /// </summary>
    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        string text = LanguageService.GetText(GetTextKey(d), TextCases.Original, GetParameter0(d));
        switch (d)
        {
            case TextBlock textBlock:
                textBlock.Text = text;
                break;
            case Run run:
                run.Text = text;
                break;
            case ContentControl contentControl:
                contentControl.Content = text;
                break;
        }
    }
}
