/*
 * Sends analytics events to an Amazon Kinesis stream, either as one record or as a batch. Each
 * send first obtains a credential through GetCredentialAsync, which caches it until five minutes
 * before expiry and otherwise asks the provider, retrying with growing delays. GetClient then
 * reuses the shared AmazonKinesisClient or replaces it when that credential is new. Missing event
 * fields are filled from per-instance defaults (session id, device fingerprint, current timestamp)
 * before the event is serialized to JSON. _lockObj guards the client, the replaced clients, the
 * cached credential and the user token.
 */
using Amazon.Kinesis;
using Amazon.Kinesis.Model;
using DalveLio.Core.Bigdata.IxtelinData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalveLio.Core.Bigdata
{
    public class KinesisBigDataClient
    {
        /// <summary>
        /// This is the fallback uuid for sends without one, and the uuid that every credential
        /// request here passes to the provider.
        /// </summary>
        private const string NoAuthUUID = "RZR_0000000000000000000000000000";
        private readonly object _lockObj = new object();
        private AmazonKinesisClient _client;
        /// <summary>
        /// The list grows by one client per credential renewal, for the life of the instance.
        /// </summary>
        private readonly List<AmazonKinesisClient> _replacedClients = new List<AmazonKinesisClient>();
        private readonly string _appVersion;
        private readonly IIxtelinBigDataCredentialProvider _credProvider;
        private readonly CancellationTokenSource _releaseCts = new CancellationTokenSource();
        private string _userToken = string.Empty;
        /// <summary>
        /// It stays at default(DateTime) until a token is stored, so the first credential request
        /// always takes the new-token path.
        /// </summary>
        private DateTime _userTokenExpiration; 
        /// <summary>
        /// The cached credential is shared by every send and written only under _lockObj.
        /// </summary>
        private KinesisCredential _kinesisCredential;
        private string _defaultDeviceFingerPrint = string.Empty;
        private string _defaultSessionId = string.Empty;

        /// <summary>
        /// appVersion defaults to this assembly's version, and a null provider gets the default
        /// HTTP-based one. The fetch below is not awaited; once it completes, its credential sits
        /// in the cache for the first send to reuse.
        /// </summary>
        public KinesisBigDataClient(string appVersion = null, IIxtelinBigDataCredentialProvider credProvider = null)
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            _appVersion = appVersion ?? version.ToString();
            _credProvider = credProvider ?? new DefaultBigDataCredentialProvider();

            // Warm-up credential
            GetCredentialAsync(true, NoAuthUUID, null);
        }
        #region ---------- Public Methods ---------- 

        /// <summary>
        /// A null item yields a completed task and sends nothing; the event value is always sent as
        /// 0.
        /// </summary>
        public Task SendDataAsync(string uuid, IxtelinEventDataItem ixtelinEventDataItem)
        {
            if (ixtelinEventDataItem == null)
            {
                return Task.CompletedTask;
            }

            return SendDataAsync(uuid, ixtelinEventDataItem.UnixTimeStamp, ixtelinEventDataItem.EventCategory, ixtelinEventDataItem.EventAction,
                    ixtelinEventDataItem.EventLabel, 0, ixtelinEventDataItem.EventDimensions);
        }

        /// <summary>
        /// Event id, session id, user token and fingerprint are passed empty, so the full overload
        /// fills in its defaults.
        /// </summary>
        public Task SendDataAsync(string uuid, double unixTimestamp, string category
            , string action, string label, long value = 0, Dictionary<string, object> dimensions = null)
        {
            return SendDataAsync(string.Empty, string.Empty, uuid, string.Empty, string.Empty, unixTimestamp, category
                , action, label, value, dimensions, null);
        }

        /// <summary>
        /// Each empty argument gets a default: a new 32-hex-digit event id, the instance session
        /// id, the no-auth uuid, the cached fingerprint, and the current Unix time, where a
        /// timestamp of exactly 0 counts as missing. optionAction runs last and may change the
        /// request before it is sent.
        /// </summary>
        public async Task SendDataAsync(string eventId, string sessionId, string uuid, string userToken, string fingerprint, double timestamp, string category
            , string action, string label, long value, Dictionary<string, object> dimensions, Action<PutRecordRequest> optionAction)
        {
            eventId = !string.IsNullOrEmpty(eventId) ? eventId : Guid.NewGuid().ToString("N");
            sessionId = !string.IsNullOrEmpty(sessionId) ? sessionId : GetDefaultSessionID();
            bool unAuthUUid = string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(userToken);
            uuid = !string.IsNullOrEmpty(uuid) ? uuid : NoAuthUUID;
            // For example, "rzr_abc" becomes "RZR_abc"; the result is also the record's partition
            // key.
            uuid = uuid.Replace("rzr", "RZR");
            fingerprint = !string.IsNullOrEmpty(fingerprint) ? fingerprint : GetDefaultDeviceFingerPrint();
            timestamp = timestamp != 0 ? timestamp : GetDefaultUnixTimestamp();
            // The credential is fetched before the client so that GetClient knows whether to
            // rebuild. A failed fetch throws IxtelinBigDataException, and nothing is sent.
            Tuple<KinesisCredential, bool> credential = await GetCredentialAsync(true, NoAuthUUID, null);
            var client = GetClient(credential.Item1, credential.Item2);
            var bigDataEvent = new IxtelinBigDataEvent
            {
                EventID = eventId,
                IP = credential.Item1?.ClientIp ?? string.Empty,
                SessionID = sessionId ?? string.Empty,
                UUID = uuid,
                AppVersion = _appVersion ?? string.Empty,
                DeviceFingerprint = fingerprint ?? string.Empty,
                UnixTimestamp = timestamp,
                EventCategory = category ?? string.Empty,
                EventAction = action ?? string.Empty,
                EventLabel = label ?? string.Empty,
                EventValue = value,
                EventDimensions = dimensions ?? new Dictionary<string, object>(),
            };

            // The stream is disposed when this block ends, so PutRecordAsync is awaited inside it.
            using (MemoryStream ms = new MemoryStream())
            {
                JsonSerializer.Serialize(ms, bigDataEvent);
                ms.Seek(0, SeekOrigin.Begin);

                var request = new PutRecordRequest
                {
                    StreamName = credential?.Item1?.StreamName,
                    Data = ms,
                    PartitionKey = uuid,
                };
                optionAction?.Invoke(request);
                await client.PutRecordAsync(request, _releaseCts.Token);
            }
        }

        /// <summary>
        /// Items in datas are modified in place and remain in the queue. Every record shares one
        /// partition key, the uuid argument or the no-auth uuid when it is empty, whatever each
        /// item's own UUID is.
        /// </summary>
        public async Task SendDatasAsync(Queue<IxtelinBigDataEvent> datas, string uuid = null, string userToken = null
            , Action<PutRecordsRequest> optionAction = null)
        {
            string nonAuthUUID = NoAuthUUID;
            bool unAuthUUID = string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(userToken);
            uuid = string.IsNullOrEmpty(uuid) ? nonAuthUUID : uuid;
            List<PutRecordsRequestEntry> recordsEntries = new List<PutRecordsRequestEntry>();
            Tuple<KinesisCredential, bool> credential = await GetCredentialAsync(true, NoAuthUUID, null);
            foreach (var item in datas)
            {
                item.EventID = !string.IsNullOrEmpty(item.EventID) ? item.EventID : Guid.NewGuid().ToString("N");
                item.IP = credential.Item1?.ClientIp ?? string.Empty;
                item.SessionID = !string.IsNullOrEmpty(item.SessionID) ? item.SessionID : GetDefaultSessionID();
                item.UUID = !string.IsNullOrEmpty(item.UUID) ? item.UUID : (!string.IsNullOrEmpty(uuid) ? uuid : nonAuthUUID);
                item.UUID = item.UUID?.Replace("rzr_", "RZR_");
                item.AppVersion = _appVersion ?? string.Empty;
                item.DeviceFingerprint = !string.IsNullOrEmpty(item.DeviceFingerprint) ? item.DeviceFingerprint : GetDefaultDeviceFingerPrint();
                item.UnixTimestamp = item.UnixTimestamp != 0 ? item.UnixTimestamp : GetDefaultUnixTimestamp();
                item.EventCategory = item.EventCategory ?? string.Empty;
                item.EventAction = item.EventAction ?? string.Empty;
                item.EventLabel = item.EventLabel ?? string.Empty;
                item.EventDimensions = item.EventDimensions ?? new Dictionary<string, object>();

                // Each entry owns its stream until the finally block below disposes all of them.
                MemoryStream stream = new MemoryStream();
                StreamWriter streamWriter = new StreamWriter(stream);
                try
                {
                    JsonSerializer.Serialize(stream, item);
                    stream.Seek(0, SeekOrigin.Begin);
                }
                catch
                {
                    // An item that fails to serialize is dropped from the batch and its stream
                    // released; the other items are still sent.
                    streamWriter.Dispose();
                    stream.Dispose();
                    continue;
                }

                recordsEntries.Add(new PutRecordsRequestEntry
                {
                    Data = stream,
                    PartitionKey = uuid
                });
            }
            try
            {
                if (credential.Item1 != null)
                {
                    var client = GetClient(credential.Item1, credential.Item2);
                    var request = new PutRecordsRequest
                    {
                        StreamName = credential.Item1.StreamName,
                        Records = recordsEntries,
                    };
                    // It runs after Records is set, so the callback can replace the stream name or
                    // the records.
                    optionAction?.Invoke(request);
                    await client.PutRecordsAsync(request, _releaseCts.Token);
                }
            }
            finally
            {
                // This runs even when PutRecordsAsync throws or is cancelled, so no record stream
                // outlives the call.
                foreach (var item in recordsEntries)
                {
                    item.Data?.Dispose();
                }
            }
        }

        /// <summary>
        /// Cancelling _releaseCts first ends pending puts and backoff delays with a cancellation
        /// exception; then the current client, every replaced client and a disposable provider are
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            lock (_lockObj)
            {
                _releaseCts.Cancel();
                _releaseCts.Dispose();
                _client?.Dispose();
                _replacedClients.ForEach(client => client.Dispose());
                (_credProvider as IDisposable)?.Dispose();
            }
        }
        #endregion


        #region ---------- Custom Methods  ---------- 
        /// <summary>
        /// hasChanged is true only when GetCredentialAsync has just fetched a new credential.
        /// credential is read only when a client has to be built.
        /// </summary>
        private AmazonKinesisClient GetClient(KinesisCredential? credential, bool hasChanged)
        {
            lock (_lockObj)
            {
                // A renewed credential makes the existing client obsolete, so it is replaced. Another
                // send may still be using it, so it is disposed only with this object.
                if (_client != null & hasChanged)
                {
                    _replacedClients.Add(_client);
                    _client = null;
                }

                if (_client == null)
                {
                    // The new client signs with the temporary key triple and uses the credential's
                    // region.
                    _client = new AmazonKinesisClient(credential.AccessKeyId, credential.SecretAccessKey, credential.SessionToken, credential.Endpoint);
                }

                return _client;
            }
        }

        /// <summary>
        /// Returns the credential and whether it was newly fetched. A cached credential is reused
        /// while its expiration is more than five minutes away: one expiring at 12:10 is reused at
        /// 12:04 but refetched at 12:06. The provider call runs outside the lock, so two callers
        /// can both fetch, and the later write wins.
        /// </summary>
        private async Task<Tuple<KinesisCredential, bool>> GetCredentialAsync(bool noAuth, string uuid, string newUserToken)
        {
            bool useNewUserToken = false;
            string userToken = string.Empty;
            DateTime now = DateTime.Now;
            DateTime newUserTokenGetTime = now;
            lock (_lockObj)
            {
                if (_kinesisCredential != null && _kinesisCredential.Expiration > now.AddMinutes(5))
                {
                    return new Tuple<KinesisCredential, bool>(_kinesisCredential, false);
                }

                // Get new user token if time over expiration or current usertoken is empty
                if (_userTokenExpiration < now.AddMinutes(5) || string.IsNullOrEmpty(_userToken))
                {
                    // Each attempt then sends newUserToken, or an empty string when it is null.
                    useNewUserToken = true;
                }
                else
                {
                    userToken = _userToken;
                }
            }
            if (_credProvider == null)
            {
                throw new ApplicationException("No IIxtelinDataCredentialProvider");
            }

            // Get new kinesis credential
            KinesisCredential? newCredential = null;
            Exception getCredEx = null;
            // This allows three provider calls, and each call may itself make up to three HTTP
            // attempts.
            int retryCount = 3;
            for (int i = 0; i < retryCount; i++)
            {
                if (useNewUserToken)
                {
                    userToken = newUserToken ?? string.Empty;
                }
                try
                {
                    // Exceptions are kept rather than thrown so that the loop can retry; only the
                    // last one becomes the inner exception of the final error.
                    newCredential = await _credProvider.GetCredentialAsync(noAuth, uuid, userToken, _releaseCts.Token);
                }
                catch (Exception ex)
                {
                    getCredEx = ex;
                }
                if (newCredential != null)
                {
                    break;
                }
                // The delay is 2^(i+1) seconds, capped at 30: 2 s, 4 s and 8 s for the three
                // attempts. The wait also follows the third failure before the loop ends, and
                // Dispose cancels it through _releaseCts with TaskCanceledException.
                await Task.Delay(Math.Min(30000, 1000 * (int)Math.Pow(2, Math.Min(5, i + 1))), _releaseCts.Token);
            }

            if (newCredential == null)
            {
                throw new IxtelinBigDataException("GetCredentialFromServerAsync failed.", getCredEx);
            }
            // Add lockerSection to prevent duplicate entry, 
            // cause it may request twice in short time                
            lock (_lockObj)
            {
                // In case update new token and new credential between 
                // two lockerSection, update token time from new token request time not lockerSection
                if (useNewUserToken)
                {
                    _userToken = userToken;
                    _userTokenExpiration = newUserTokenGetTime.AddHours(24);
                }
                _kinesisCredential = newCredential;
            }
            return new Tuple<KinesisCredential, bool>(newCredential, true);
        }
        #endregion
        /// <summary>
        /// The fingerprint is computed once and then cached. A helper failure leaves the field
        /// empty, so the next call tries the helper again.
        /// </summary>
        private string GetDefaultDeviceFingerPrint()
        {
            if (string.IsNullOrEmpty(_defaultDeviceFingerPrint))
            {
                try
                {
                    _defaultDeviceFingerPrint = DeviceFingerPrintHelper.GetDeviceFingerPrint();
                }
                catch
                {
                    _defaultDeviceFingerPrint = string.Empty;
                }
            }
            return _defaultDeviceFingerPrint;
        }

        /// <summary>
        /// The id is random, created on first use, and kept for the instance's lifetime.
        /// </summary>
        public string GetDefaultSessionID()
        {
            if (string.IsNullOrEmpty(_defaultSessionId))
            {
                _defaultSessionId = Guid.NewGuid().ToString("N");
            }
            return _defaultSessionId;
        }

        /// <summary>
        /// Gives Unix time in seconds to millisecond precision: UTC ticks minus the 1970-01-01 tick
        /// count, divided by 10,000,000 ticks per second and rounded to three decimals. For
        /// example, 15,004,999 ticks past the epoch gives 1.5004999, rounded to 1.5.
        /// </summary>
        public static double GetDefaultUnixTimestamp()
        {
            return Math.Round((DateTime.UtcNow.Ticks - 621355968000000000) / 10000000.0, 3);
        }
    }
}
