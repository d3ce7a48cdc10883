using System;

namespace DalveLio.UI.Language.Service;

/// <summary>
/// The arguments of ILanguageResource.LanguageChanged, which every SetLanguageTag raises.
/// </summary>
public class LanguageChangedEventArgs : EventArgs
{
}
