using Amazon;
using System;
using System.Collections.Generic;

namespace DalveLio.Core.Bigdata
{
    /// <summary>
    /// Temporary AWS credentials for one stream, as issued by the token service, with the
    /// client address the service saw.
    /// </summary>
    public class KinesisCredential
    {
        public KinesisCredential(string accessKeyId, string secretAccessKey, string sessionToken, DateTime expiration, string streamName, RegionEndpoint endpoint)
        {
            AccessKeyId = accessKeyId;
            SecretAccessKey = secretAccessKey;
            SessionToken = sessionToken;
            Expiration = expiration;
            StreamName = streamName;
            Endpoint = endpoint;
        }

        public string AccessKeyId { get; }

        public string SecretAccessKey { get; }

        public string SessionToken { get; }

        public DateTime Expiration { get; }

        public string StreamName { get; }

        public RegionEndpoint Endpoint { get; }

        public string ClientIp { get; set; } = string.Empty;

        /// <summary>
        /// Names the missing parts of a credential; the secret values themselves are never put in
        /// the message.
        /// </summary>
        public static IxtelinBigDataException GetIncompleteException(string accessKeyId, string secretAccessKey, string sessionToken, DateTime expiration, string streamName, RegionEndpoint endpoint)
        {
            var missing = new List<string>();
            if (string.IsNullOrEmpty(accessKeyId)) missing.Add(nameof(AccessKeyId));
            if (string.IsNullOrEmpty(secretAccessKey)) missing.Add(nameof(SecretAccessKey));
            if (string.IsNullOrEmpty(sessionToken)) missing.Add(nameof(SessionToken));
            if (expiration == DateTime.MinValue) missing.Add(nameof(Expiration));
            if (string.IsNullOrEmpty(streamName)) missing.Add(nameof(StreamName));
            if (endpoint == null) missing.Add(nameof(Endpoint));
            return new IxtelinBigDataException($"Incomplete KinesisCredential, missing: {string.Join(", ", missing)}");
        }
    }
}
