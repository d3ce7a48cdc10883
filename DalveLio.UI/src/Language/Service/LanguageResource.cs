using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace DalveLio.UI.Language.Service;

/// <summary>
/// The texts of every language found at one place: one JSON object of key/text pairs per
/// language, in a file named after its tag (en-US.json). Embedded, the place is
/// "/Assembly;component/Folder" and the files are that assembly's manifest resources named
/// "Folder/tag.json"; as files, it is a folder on disk.
/// </summary>
internal class LanguageResource : ILanguageResource
{
    /// <summary>
    /// Its texts stand in for any tag without its own, and for any key a language lacks.
    /// </summary>
    public const string DefaultLanguageTag = "en-US";

    private readonly Dictionary<string, Dictionary<string, string>> _languages = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _texts;

    public LanguageResource(string path, LanguageLocateModes mode)
    {
        Name = path;
        if (mode == LanguageLocateModes.Embedded)
        {
            string[] parts = path.TrimStart('/').Split(";component/");
            Assembly assembly = Assembly.Load(parts[0]);
            string prefix = parts[1].TrimEnd('/') + "/";
            foreach (string name in assembly.GetManifestResourceNames().Where(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                using Stream stream = assembly.GetManifestResourceStream(name);
                _languages[Path.GetFileNameWithoutExtension(name)] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
            }
        }
        else
        {
            foreach (string file in Directory.GetFiles(path, "*.json"))
            {
                using Stream stream = File.OpenRead(file);
                _languages[Path.GetFileNameWithoutExtension(file)] = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
            }
        }
        SetLanguageTag(DefaultLanguageTag);
    }

    public string CurrentLanguageTag { get; private set; }

    public event EventHandler<LanguageChangedEventArgs> LanguageChanged;

    public string Name { get; private set; }

    public bool IsSupported(string ietfLanguageTag)
    {
        return LanguageTags.TryGetLanguageTagKey(ietfLanguageTag, out string tag) && string.Equals(tag, ietfLanguageTag, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsContains(string ietfLanguageTag)
    {
        return ietfLanguageTag != null && _languages.ContainsKey(ietfLanguageTag);
    }

    public List<string> GetContainsLanguageTags()
    {
        return _languages.Keys.ToList();
    }

    /// <summary>
    /// A tag without texts of its own, known or not, switches to the default language.
    /// </summary>
    public void SetLanguageTag(string ietfLanguageTag)
    {
        string tag = IsContains(ietfLanguageTag) ? ietfLanguageTag : DefaultLanguageTag;
        _languages.TryGetValue(tag, out _texts);
        CurrentLanguageTag = tag;
        LanguageChanged?.Invoke(this, new LanguageChangedEventArgs());
    }

    /// <summary>
    /// Null when neither the current language nor the default one has the key.
    /// </summary>
    public string this[string key]
    {
        get
        {
            if (key == null)
            {
                return null;
            }
            if (_texts != null && _texts.TryGetValue(key, out string text))
            {
                return text;
            }
            return _languages.TryGetValue(DefaultLanguageTag, out var defaultTexts) && defaultTexts.TryGetValue(key, out text) ? text : null;
        }
    }
}
