// Part of the server stand-in (stubs/ServerStandIn): what it records of the requests it gets.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace ServerStandIn
{
    /// <summary>
    /// One request as the server got it.
    /// </summary>
    public record RecordedRequest(string Method, string Path, IReadOnlyDictionary<string, string> Headers, string Body);

    /// <summary>
    /// Keeps every request the server gets, in order of arrival.
    /// </summary>
    public class Recorder
    {
        private readonly ConcurrentQueue<RecordedRequest> _requests = new ConcurrentQueue<RecordedRequest>();

        public IReadOnlyList<RecordedRequest> Requests => _requests.ToList();

        public IEnumerable<RecordedRequest> To(string path) => Requests.Where(r => r.Path == path);

        public async Task RecordAsync(HttpRequest request)
        {
            request.EnableBuffering();
            string body;
            using (var reader = new StreamReader(request.Body, leaveOpen: true))
            {
                body = await reader.ReadToEndAsync();
            }
            request.Body.Position = 0;

            var headers = request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), System.StringComparer.OrdinalIgnoreCase);
            _requests.Enqueue(new RecordedRequest(request.Method, request.Path.Value, headers, body));
        }
    }
}
