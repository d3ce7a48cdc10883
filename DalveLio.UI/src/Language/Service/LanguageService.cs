using System.Globalization;

namespace DalveLio.UI.Language.Service;

/// <summary>
/// The window's texts, from the language resource that Initialize loads. Until then every key
/// comes back as it is.
/// </summary>
public static class LanguageService
{
    private static ILanguageResource _resource;

    public static void Initialize(string path, LanguageLocateModes mode)
    {
        _resource = new LanguageResource(path, mode);
    }

    public static void SetLanguageTag(string ietfLanguageTag)
    {
        _resource?.SetLanguageTag(ietfLanguageTag);
    }

    /// <summary>
    /// The parameters fill the text's {0}, {1}, ... and then the case is applied to the whole
    /// text, by the rules of the current language. A key the resource lacks comes back unchanged.
    /// </summary>
    public static string GetText(string key, TextCases textCase = TextCases.Original, params object[] parameters)
    {
        string text = _resource?[key];
        if (text == null)
        {
            return key;
        }
        CultureInfo culture = CultureInfo.GetCultureInfo(_resource?.CurrentLanguageTag ?? LanguageResource.DefaultLanguageTag);
        if (parameters != null && parameters.Length > 0)
        {
            text = string.Format(culture, text, parameters);
        }
        switch (textCase)
        {
            case TextCases.Upper:
                return culture.TextInfo.ToUpper(text);
            case TextCases.Lower:
                return culture.TextInfo.ToLower(text);
            case TextCases.Title:
                return culture.TextInfo.ToTitleCase(text);
            default:
                return text;
        }
    }
}
