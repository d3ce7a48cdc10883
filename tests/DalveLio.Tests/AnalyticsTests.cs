using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ixtelin.Analytics;
using Xunit;

namespace DalveLio.Tests
{
    public class AnalyticsTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// xUnit creates the fixture once and shares it with every test in this class, so recorded
        /// requests pile up across tests.
        /// </summary>
        private readonly ServerFixture _server;

        public AnalyticsTests(ServerFixture server)
        {
            _server = server;
        }

        // Clients are not disposed: Dispose detaches from SystemEvents, which only Windows has.
        private IxtelinAnalytics CreateClient(string key = null, string server = null)
        {
            // The base address gets /v1 appended, so events land under /v1/collect/... The fixed
            // app name, version and user id are what LaunchEventReachesServerSigned later expects
            // in the body and in the UserID header.
            return new IxtelinAnalytics(server ?? _server.Url + "/v1", key, "lwi2", new Version(2, 1, 0, 5), "RZR_0123456789");
        }

        [Fact]
        public async Task LaunchEventReachesServerSigned()
        {
            var client = CreateClient();
            client.SetHeaderFlag("test-flag");

            await client.SendLaunchEventAsync(LaunchEventTypes.Launch);

            // Last() picks this test's request, because other tests in the class also post to
            // /v1/collect/launch. The recorder builds its header dictionary case-insensitively, so
            // the lookups below ignore the header's letter case.
            var request = _server.Recorder.To("/v1/collect/launch").Last();
            Assert.Contains("app_name=lwi2", request.Body);
            Assert.Contains("app_version=2.1.0.5", request.Body);
            Assert.Contains("type=" + (int)LaunchEventTypes.Launch, request.Body);
            Assert.Equal("RZR_0123456789", request.Headers["UserID"]);
            Assert.Equal("test-flag", request.Headers["Flag"]);

            // The signature is the HMAC of the unencoded parameters in name order.
            var plain = string.Join("&", request.Body.Split('&').Select(Uri.UnescapeDataString).OrderBy(p => p.Split('=')[0], StringComparer.Ordinal));
            // The body is split at '&', each pair is unescaped, and the pairs are sorted ordinally
            // by name before hashing. For example, "type=0&app_name=lwi2" becomes
            // "app_name=lwi2&type=0". The header must carry the lowercase hex digest.
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes("YOUR_AUTH_HASH_KEY"));
            Assert.Equal(Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(plain))), request.Headers["Authorization"]);
        }

        [Fact]
        public async Task DiagnosticsReportCarriesExceptionAndType()
        {
            var client = CreateClient();
            var error = new InvalidOperationException("disk is gone");

            // Passing true selects the throwing form of the report, so a failed send fails the
            // test instead of being swallowed.
            await client.SendDiagnosticsReportAsync(error, DiagnosticsReportTypes.Critical, true, TimeSpan.FromSeconds(10), CancellationToken.None);

            // The whole body is unescaped at once so the exception text and the NO HASH action
            // hash can be matched as plain text.
            var body = Uri.UnescapeDataString(_server.Recorder.To("/v1/collect/crash").Last().Body);
            Assert.Contains("message=System.InvalidOperationException: disk is gone", body);
            Assert.Contains("type=critical", body);
            Assert.Contains("action_hash=NO HASH", body);
        }

        [Fact]
        public async Task ServerErrorCodeBecomesServerException()
        {
            var client = CreateClient(key: "another key");

            var ex = await Assert.ThrowsAsync<ServerException>(() => client.SendLaunchEventAsync(LaunchEventTypes.Launch));

            Assert.Equal(1001, ex.Code);
            // Outside debug mode the signature is masked in the message.
            var signature = _server.Recorder.To("/v1/collect/launch").Last().Headers["Authorization"];
            Assert.DoesNotContain(signature, ex.Message);
            // Masking keeps the first and last eight characters with one '*' between them. A
            // 64-character SHA-256 hex signature therefore shows as 8 + 1 + 8 = 17 characters.
            Assert.Contains("Authorization=" + signature.Substring(0, 8) + "*" + signature.Substring(signature.Length - 8), ex.Message);
        }

        [Fact]
        public async Task HttpErrorStatusBecomesClientHttpStatusException()
        {
            // Without a throwing report the failure is swallowed; with it, the status surfaces.
            var client = CreateClient(server: _server.Url + "/v1/missing/x");
            await client.SendDiagnosticsReportAsync(new Exception("quiet"), DiagnosticsReportTypes.Critical);

            // The throwing flag lets the 404 surface as a ClientHttpStatusException, with the
            // status kept in StatusCode.
            var ex = await Assert.ThrowsAsync<ClientHttpStatusException>(() =>
                client.SendDiagnosticsReportAsync(new Exception("loud"), DiagnosticsReportTypes.Critical, true, TimeSpan.Zero, CancellationToken.None));

            Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
        }

        [Fact]
        public async Task UnreachableServerBecomesClientRequestException()
        {
            // Nothing is expected to listen on loopback port 9, so the request fails before any
            // HTTP status exists.
            var client = CreateClient(server: "http://127.0.0.1:9");

            await Assert.ThrowsAsync<ClientRequestException>(() => client.SendLaunchEventAsync(LaunchEventTypes.Launch));
        }
    }
}
