/*
 * Fetches temporary Kinesis stream credentials from an HTTP token service and wraps them, with the
 * stream name, region and caller IP, in a KinesisCredential. The constructor picks one of two
 * fixed sets of URL, API key and stream name, depending on whether a marker file exists, and an
 * environment variable can then override the URL. GetCredentialAsync posts the caller's uuid and
 * retries on a failed status code. It then parses the JSON reply, whose "body" object maps onto
 * CredentialData. The one HttpClient is shared by every request until Dispose.
 */
using Amazon;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DalveLio.Core.Bigdata
{
    /// <summary>
    /// Implements the provider interface that KinesisBigDataClient calls; that client disposes it
    /// in its own Dispose when it is IDisposable.
    /// </summary>
    internal class DefaultBigDataCredentialProvider : IIxtelinBigDataCredentialProvider, IDisposable
    {
        #region Environment
        private const string DevAccessKey = "YOUR_DEV_API_KEY";
        private const string ProdAccessKey = "YOUR_PROD_API_KEY";
        private const string DevStreamArn = "lwi_unauth_dev";
        private const string ProdStreamArn = "lwi_unauth_prod";
        private const string DevUrl = "https://sts-gateway.example/sts";
        private const string ProdUrl = "https://sts-gateway.example/sts";

        private const string _credentialUrl = null;
        #endregion
        private string? _noAuthCredentialUrl;
        private string? _credentialXApiKey;
        private string? _streamName;
        /// <summary>
        /// Every credential this provider returns carries this fixed region, whatever the token
        /// service replies.
        /// </summary>
        private readonly RegionEndpoint _endpoint = RegionEndpoint.USEast1;
        private readonly CancellationTokenSource _releaseCts = new CancellationTokenSource();
        private readonly HttpClient _httpClient;

        public DefaultBigDataCredentialProvider()
        {
            // The check runs once, at construction, so creating or deleting the marker file later
            // does not change an existing instance.
            if (File.Exists("C:\\Windows\\Installer\\Ixtelin\\Installer2\\App\\UseDevKinesis.txt"))
            {
                _noAuthCredentialUrl = DevUrl;
                _credentialXApiKey = DevAccessKey;
                _streamName = DevStreamArn;
            }
            else
            {
                _noAuthCredentialUrl = ProdUrl;
                _credentialXApiKey = ProdAccessKey;
                _streamName = ProdStreamArn;
            }
            // DALVELIO_BIGDATA_TOKEN_URL, when set, replaces the token service URL.
            _noAuthCredentialUrl = Environment.GetEnvironmentVariable("DALVELIO_BIGDATA_TOKEN_URL") ?? _noAuthCredentialUrl;

            _httpClient = new HttpClient();
        }
        public void Dispose()
        {
            _releaseCts.Cancel();
            _releaseCts.Dispose();
            _httpClient?.Dispose();
        }

        /// <summary>
        /// Every failure path throws rather than returning null: an HTTP failure after three
        /// attempts, empty or unparsable JSON, a missing body, or a missing expiration.
        /// </summary>
        public async Task<KinesisCredential> GetCredentialAsync(bool noAuth, string uuid, string userToken, CancellationToken cancelToken)
        {
            string? url = noAuth ? _noAuthCredentialUrl : _credentialUrl;

            // A request message can be sent only once, so each attempt builds its own.
            HttpRequestMessage NewRequest()
            {
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                // For example, uuid "U1" with token "T" gives "U1&T", and an empty or null token
                // gives just "U1".
                string uuidToken = string.IsNullOrEmpty(userToken) ? uuid : $"{uuid}&{userToken}";
                request.Headers.Add("X-Api-Key", _credentialXApiKey);
                request.Headers.Add("authorizationToken", uuidToken);
                JsonObject jsonData = new JsonObject();
                jsonData["uuid"] = uuid;
                request.Content = new StringContent(jsonData.ToString(), Encoding.UTF8, "application/json");
                return request;
            }

            var option = new JsonSerializerOptions()
            {
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
            // At most three POSTs are made, each failed status code followed by a 2-second pause;
            // a 500, 503, 200 sequence returns after about 4 seconds. Exceptions thrown by
            // SendAsync itself are not retried here and propagate to the caller, whose own loop
            // retries.
            var response = await _httpClient.SendAsync(NewRequest());
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                await Task.Delay(TimeSpan.FromSeconds(2));
                response = await _httpClient.SendAsync(NewRequest());
                if (!response.IsSuccessStatusCode)
                {
                    response.Dispose();
                    await Task.Delay(TimeSpan.FromSeconds(2));
                    response = await _httpClient.SendAsync(NewRequest());
                }
            }

            // This throws HttpRequestException when the third attempt also returned a failure
            // status.
            response.EnsureSuccessStatusCode();
            var content = await response.Content.ReadAsStringAsync();
            response.Dispose();
            if (content == null)
            {
                throw new Exception("No content in KinesisCredential response");
            }

            var node = JsonNode.Parse(content);
            if (node == null)
            {
                throw new Exception("Invalide json content format in KinesisCredential response");
            }

            // The reply must be a JSON object with a "body" object holding the credential fields;
            // the client IP is read from the top-level "ip" field instead.
            var body = JsonSerializer.Deserialize<CredentialData>(node["body"]) ??
                 throw new FormatException("Not found body field.");

            string ip = JsonSerializer.Deserialize<string>(node["ip"]) ?? string.Empty;
            string accessKeyId = body.AccessKeyId ?? string.Empty;
            string secretAccessKey = body.SecretAccessKey ?? string.Empty;
            string sessionToken = body.SessionToken ?? string.Empty;
            string expiration = body.Expireation ?? string.Empty;
            // MinValue marks a missing expiration. DateTime.Parse uses the current culture and
            // throws FormatException on a value it cannot read.
            DateTime expirationTime = DateTime.MinValue;
            if (!string.IsNullOrEmpty(expiration))
            {
                expirationTime = DateTime.Parse(expiration);
            }

            // An empty or absent expiration leaves expirationTime at MinValue, so the reply is
            // rejected through this exception.
            if (accessKeyId == null || secretAccessKey == null || sessionToken == null || expirationTime == DateTime.MinValue)
            {
                throw KinesisCredential.GetIncompleteException(accessKeyId, secretAccessKey, sessionToken, expirationTime, _streamName, _endpoint);
            }


            // The stream name comes from this instance's environment selection, not from the
            // reply.
            return new KinesisCredential(accessKeyId, secretAccessKey, sessionToken, expirationTime, _streamName, _endpoint)
            {
                ClientIp = ip
            };
        }
    }



    /// <summary>
    /// This is the target of the reply's "body" object; each property maps to the JSON name in its
    /// attribute, and a field absent from the JSON keeps its empty-string default.
    /// </summary>
    public class CredentialData
    {
        /// <summary>
        /// GetCredentialAsync takes the client IP from the top-level "ip" field rather than from
        /// this property.
        /// </summary>
        [JsonPropertyName("ip")]

        public string ClientIp { get; set; } = string.Empty;

        [JsonPropertyName("AccessKeyId")]
        public string AccessKeyId { get; set; } = string.Empty;

        [JsonPropertyName("SecretAccessKey")]
        public string SecretAccessKey { get; set; } = string.Empty;

        [JsonPropertyName("SessionToken")]
        public string SessionToken { get; set; } = string.Empty;

        [JsonPropertyName("Expiration")]
        public string Expireation { get; set; } = string.Empty;



    }
}
