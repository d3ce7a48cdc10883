/*
 * Declares a callback that receives, per call, whether a piece is a parameter, its name as a
 * string and an int, and its text.
 */
namespace DalveLio.UI.Language.Service;

public delegate void AnalyzeFormatStringAction(bool isParameter, string parameterName, int intParameterName, string text);
