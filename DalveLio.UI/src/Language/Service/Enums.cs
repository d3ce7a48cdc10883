/*
 * Defines text case options, and whether languages are located as Embedded or from a File.
 */
namespace DalveLio.UI.Language.Service;

public enum TextCases
{
    Original, Upper, Lower, Title
}
public enum LanguageLocateModes
{
    Embedded, File
}
