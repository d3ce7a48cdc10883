/*
 * Contract for a named text source indexed by key, whose current IETF language tag can be queried,
 * checked and changed, with a LanguageChanged event for listeners.
 */
using System;
using System.Collections.Generic;

namespace DalveLio.UI.Language.Service;

public interface ILanguageResource
{
    string CurrentLanguageTag { get; }

    event EventHandler<LanguageChangedEventArgs> LanguageChanged;

    bool IsSupported(string ietfLanguageTag);
    bool IsContains(string ietfLanguageTag);
    List<string> GetContainsLanguageTags();
    void SetLanguageTag(string ietfLanguageTag);

    string Name { get; }

    string this[string key] { get; }
}
