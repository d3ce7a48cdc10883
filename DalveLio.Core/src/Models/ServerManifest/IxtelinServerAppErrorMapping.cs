/*
 * Describes one error mapping sent by the server, with its type read from the JSON "type"
 * property, and turns that type string into an installer error code.
 */
using System.Text.Json.Serialization;

namespace DalveLio.Core.Models.ServerManifest
{
    public class IxtelinServerAppErrorMapping
    {
        public string ErrorCode { get; set; } = string.Empty;
        [JsonPropertyName("type")]
        public string ErrorType { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;

        public InstallerErrorCodes GetLwiErrorCode()
        {
            if (string.IsNullOrEmpty(ErrorType))
                return InstallerErrorCodes.None;

            // The comparison is exact and case-sensitive, so "restartrequired" goes to the default
            // case and becomes UnknownError, while an empty type has already returned None above.
            switch (ErrorType)
            {
                case "RestartRequired":
                    return InstallerErrorCodes.RestartRequired;
                case "UserCanceled":
                    return InstallerErrorCodes.UserCanceled;
                case "None":
                    return InstallerErrorCodes.None;
                default:
                    return InstallerErrorCodes.UnknownError;
            }
        }
    }
}
