/*
 * Holds the text of one diagnostics report. Null fields are sent as empty strings.
 */
namespace Ixtelin.Analytics
{
    public class DiagnosticsInfo
    {
        public string Source { get; set; }

        public string Title { get; set; }

        public string Detail { get; set; }

        public string Actions { get; set; }
    }
}
