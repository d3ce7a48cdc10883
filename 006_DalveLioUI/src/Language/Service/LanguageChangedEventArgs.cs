using System;

namespace DalveLio.UI.Language.Service;

/// <summary>
/// Carries the tag whose texts are now in use.
/// </summary>
public class LanguageChangedEventArgs : EventArgs
{
    public LanguageChangedEventArgs(string languageTag)
    {
        LanguageTag = languageTag;
    }

    public string LanguageTag { get; private set; }
}
