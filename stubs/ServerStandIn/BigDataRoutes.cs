// Part of the server stand-in (stubs/ServerStandIn): the big-data token service and Kinesis, not
// the real services.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ServerStandIn
{
    /// <summary>
    /// Stands in for the big-data token service and for Amazon Kinesis.
    /// Token service: POST /sts with the X-Api-Key and authorizationToken headers; answers
    /// {"body": {AccessKeyId, SecretAccessKey, SessionToken, Expiration}, "ip": caller's address}
    /// with newly generated credentials that last an hour.
    /// Kinesis: POST / with X-Amz-Target Kinesis_20131202.PutRecord or PutRecords (JSON 1.1, base64
    /// Data), signed with credentials this server issued. Each record is appended as one JSON line
    /// {StreamName, PartitionKey, SequenceNumber, Data (the decoded text)} to
    /// {DataPath}/kinesis/{stream}.jsonl.
    /// </summary>
    public static class BigDataRoutes
    {
        private const string ShardId = "shardId-000000000000";
        private static readonly object FileLock = new object();

        public static void Map(WebApplication app)
        {
            var issued = new ConcurrentDictionary<string, string>();
            long sequence = 0;

            app.MapPost("sts", (HttpContext context) => IssueCredential(context, issued));
            app.MapPost("/", (HttpContext context, DataFolder folder) => Kinesis(context, issued, folder, () => Interlocked.Increment(ref sequence)));
        }

        private static IResult IssueCredential(HttpContext context, ConcurrentDictionary<string, string> issued)
        {
            if (string.IsNullOrEmpty(context.Request.Headers["X-Api-Key"]) || string.IsNullOrEmpty(context.Request.Headers["authorizationToken"]))
            {
                return Results.Json(new { message = "Forbidden" }, statusCode: 403);
            }

            var accessKeyId = "ASIA" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            var sessionToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
            issued[accessKeyId] = sessionToken;
            var body = new JsonObject
            {
                ["AccessKeyId"] = accessKeyId,
                ["SecretAccessKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)),
                ["SessionToken"] = sessionToken,
                ["Expiration"] = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            };
            var ip = context.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
            return Results.Text(new JsonObject { ["body"] = body, ["ip"] = ip }.ToJsonString(), "application/json");
        }

        private static async Task<IResult> Kinesis(HttpContext context, ConcurrentDictionary<string, string> issued, DataFolder folder, Func<long> nextSequence)
        {
            // Authorization: AWS4-HMAC-SHA256 Credential=KEYID/date/region/kinesis/aws4_request, ...
            var keyId = context.Request.Headers["Authorization"].ToString().Split("Credential=").ElementAtOrDefault(1)?.Split('/')[0] ?? string.Empty;
            // Only the key id and its session token are matched against the ones this server
            // issued; the SigV4 signature is not verified and issued credentials never expire
            // here, whereas Kinesis rejects a bad signature or an expired token.
            if (!issued.TryGetValue(keyId, out var token) || token != context.Request.Headers["X-Amz-Security-Token"].ToString())
            {
                return Error("UnrecognizedClientException", "The security token included in the request is invalid.");
            }

            var request = (await JsonNode.ParseAsync(context.Request.Body))?.AsObject();
            var stream = request?["StreamName"]?.GetValue<string>();
            // Any stream name is accepted and gets its own file, while Kinesis answers
            // ResourceNotFoundException for a stream that does not exist.
            if (string.IsNullOrEmpty(stream))
            {
                return Error("ValidationException", "StreamName is required.");
            }

            switch (context.Request.Headers["X-Amz-Target"].ToString())
            {
                case "Kinesis_20131202.PutRecord":
                    var sequenceNumber = Append(folder, stream, request, nextSequence());
                    return Reply(new JsonObject { ["SequenceNumber"] = sequenceNumber, ["ShardId"] = ShardId });
                case "Kinesis_20131202.PutRecords":
                    var results = new JsonArray();
                    foreach (var record in request["Records"]?.AsArray() ?? new JsonArray())
                    {
                        // Every record is written and reported as successful on the one fixed
                        // shard, so FailedRecordCount is always 0; Kinesis can fail single records
                        // and report an error for each.
                        results.Add(new JsonObject { ["SequenceNumber"] = Append(folder, stream, record.AsObject(), nextSequence()), ["ShardId"] = ShardId });
                    }
                    return Reply(new JsonObject { ["FailedRecordCount"] = 0, ["Records"] = results });
                default:
                    return Error("UnknownOperationException", "Operation not supported here.");
            }
        }

        private static string Append(DataFolder folder, string stream, JsonObject record, long sequence)
        {
            var sequenceNumber = sequence.ToString("D20", CultureInfo.InvariantCulture);
            var line = new JsonObject
            {
                ["StreamName"] = stream,
                ["PartitionKey"] = record["PartitionKey"]?.GetValue<string>(),
                ["SequenceNumber"] = sequenceNumber,
                ["Data"] = Encoding.UTF8.GetString(Convert.FromBase64String(record["Data"]?.GetValue<string>() ?? string.Empty)),
            };
            var path = folder.Combine("kinesis", stream + ".jsonl");
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, line.ToJsonString() + "\n");
            }
            return sequenceNumber;
        }

        private static IResult Reply(JsonObject body)
        {
            return Results.Text(body.ToJsonString(), "application/x-amz-json-1.1");
        }

        private static IResult Error(string type, string message)
        {
            return Results.Text(new JsonObject { ["__type"] = type, ["message"] = message }.ToJsonString(), "application/x-amz-json-1.1", statusCode: 400);
        }
    }
}
