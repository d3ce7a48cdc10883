using System;
using System.Collections.Generic;

namespace DalveLio.UI.Language.Service;

/// <summary>
/// The language tags the window supports, and the cultures that map to each.
/// </summary>
public static class LanguageTags
{
    /// <summary>
    /// Keys are cultures or bare languages, compared ignoring case; values are supported tags.
    /// </summary>
    private static readonly Dictionary<string, string> LanguageTagKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        { "en", "en-US" }, { "en-US", "en-US" },
        { "de", "de-DE" }, { "de-DE", "de-DE" },
        { "es", "es-ES" }, { "es-ES", "es-ES" },
        { "fr", "fr-FR" }, { "fr-FR", "fr-FR" },
        { "it", "it-IT" }, { "it-IT", "it-IT" },
        { "ja", "ja-JP" }, { "ja-JP", "ja-JP" },
        { "ko", "ko-KR" }, { "ko-KR", "ko-KR" },
        { "pt", "pt-BR" }, { "pt-BR", "pt-BR" },
        { "ru", "ru-RU" }, { "ru-RU", "ru-RU" },
        { "zh", "zh-CN" }, { "zh-CN", "zh-CN" }, { "zh-SG", "zh-CN" }, { "zh-Hans", "zh-CN" },
        { "zh-TW", "zh-TW" }, { "zh-HK", "zh-TW" }, { "zh-MO", "zh-TW" }, { "zh-Hant", "zh-TW" },
    };

    /// <summary>
    /// The culture itself is tried first, then its language alone, so "de-AT" gives "de-DE". A
    /// null, empty or unknown culture gives false and a null tag.
    /// </summary>
    public static bool TryGetLanguageTagKey(string culture, out string languageTagKey)
    {
        languageTagKey = null;
        if (string.IsNullOrEmpty(culture))
        {
            return false;
        }
        return LanguageTagKeys.TryGetValue(culture, out languageTagKey)
            || LanguageTagKeys.TryGetValue(culture.Split('-')[0], out languageTagKey);
    }
}
