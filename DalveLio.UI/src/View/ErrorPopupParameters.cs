/*
 * Carries the texts and flags for an error popup. Every string starts empty, so unset fields read
 * as empty rather than null.
 */
namespace DalveLio.UI.View
{
    public class ErrorPopupParameters
    {
        public string ErrorTitle { get; set; } = string.Empty;
        public string ErrorMessage1 { get; set; } = string.Empty;
        public string ErrorMessage2 { get; set; } = string.Empty;
        public string ErrorMessageErorCode { get; set; } = string.Empty;
        public string ErrorMessage3 { get; set; } = string.Empty;
        public string ErrorMessage4Key { get; set; } = string.Empty;

        public string CancelButtonText { get; set; } = string.Empty;
        public string ContinueButtonText { get; set; } = string.Empty;


        /// <summary>
        /// When not assigned, ErrorType holds the enum's zero value.
        /// </summary>
        public ErrorPopupType ErrorType { get; set; }

        public bool IsShowDevice { get; set; }

    }
}
