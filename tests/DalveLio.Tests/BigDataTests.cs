using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using DalveLio.Core.Bigdata;
using DalveLio.Core.Bigdata.IxtelinData;
using Xunit;

namespace DalveLio.Tests
{
    public class BigDataTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _server;

        public BigDataTests(ServerFixture server)
        {
            _server = server;
            // These variables are process-wide and are set before any CreateClient call.
            // FailingTokenServiceEndsInBigDataExceptionAfterRetries relies on the token URL being
            // taken at construction, since it changes the URL only around that call.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", server.Url);
            Environment.SetEnvironmentVariable("DALVELIO_BIGDATA_TOKEN_URL", server.Url + "/sts");
        }

        // As InstallerHub creates it: the default credential provider, pointed here by the settings.
        private static KinesisBigDataClient CreateClient() => new KinesisBigDataClient("2.1.0.5", null);

        /// <summary>
        /// Matching is on the exact UUID string. The first test sends "rzr_42" and looks up
        /// "RZR_42", so the stored id is expected in upper case.
        /// </summary>
        private JsonElement[] Events(string uuid) => _server.KinesisEvents()
            .Where(e => e.GetProperty("UUID").GetString() == uuid).ToArray();

        [Fact]
        public async Task EventLandsWithCredentialIpAndFreshId()
        {
            var item = IxtelinEventDataItem.CreateDataItem(IxtelinEventCategory.Install, IxtelinEventAction.Finished, IxtelinEventLabel.NoDevice,
                new Dictionary<IxtelinEventDimensionKey, object> { { IxtelinEventDimensionKey.FromApp, "Anne" }, { IxtelinEventDimensionKey.ToApps, new List<string> { "Chroma" } } });
            var client = CreateClient();

            // The same item is sent twice so the two events can be compared: their EventIDs are
            // expected to differ.
            await client.SendDataAsync("rzr_42", item);
            await client.SendDataAsync("rzr_42", item);

            var sent = Events("RZR_42");
            Assert.Equal(2, sent.Length);
            Assert.Equal(("Install", "Finished", "NoDevice", "2.1.0.5"), (sent[0].GetProperty("EventCategory").GetString(), sent[0].GetProperty("EventAction").GetString(),
                sent[0].GetProperty("EventLabel").GetString(), sent[0].GetProperty("AppVersion").GetString()));
            Assert.Equal("Anne", sent[0].GetProperty("EventDimensions").GetProperty("FromApp").GetString());
            Assert.Equal("Chroma", sent[0].GetProperty("EventDimensions").GetProperty("ToApps")[0].GetString());
            // While everything runs on loopback, the test expects the IP field to read 127.0.0.1.
            Assert.Equal("127.0.0.1", sent[0].GetProperty("IP").GetString());
            Assert.NotEqual(sent[0].GetProperty("EventID").GetString(), sent[1].GetProperty("EventID").GetString());
        }

        // Each send renews the credential on a new client, while the others still send.
        [Fact]
        public async Task SendsAtOnceEachLand()
        {
            var client = CreateClient();

            // Four sends run at once, with the actions Start0 to Start3. A count of four
            // afterwards shows that no send was dropped.
            await Task.WhenAll(Enumerable.Range(0, 4).Select(i => client.SendDataAsync("RZR_together", 0, "Install", "Start" + i, "NoDevice")));

            Assert.Equal(4, Events("RZR_together").Length);
        }

        [Fact]
        public async Task BatchLandsEveryItem()
        {
            var actions = new[] { "Start", "Finished", "Launch" };
            // The Queue gives the order Start, Finished, Launch, and the sent actions are compared
            // in that same order. No EventID is set on these items.
            var batch = new Queue<IxtelinBigDataEvent>(actions.Select(a => new IxtelinBigDataEvent { EventCategory = "Install", EventAction = a }));

            await CreateClient().SendDatasAsync(batch, "RZR_batch");

            var sent = Events("RZR_batch");
            Assert.Equal(actions, sent.Select(e => e.GetProperty("EventAction").GetString()));
            // Three distinct EventIDs show that each batch item got its own id.
            Assert.Equal(3, sent.Select(e => e.GetProperty("EventID").GetString()).Distinct().Count());
            Assert.All(sent, e => Assert.Equal("127.0.0.1", e.GetProperty("IP").GetString()));
        }

        [Fact]
        public async Task FailingTokenServiceEndsInBigDataExceptionAfterRetries()
        {
            // Only the client built between these two lines sees the failing URL. Restoring the
            // URL at once keeps the other tests on the working token service.
            Environment.SetEnvironmentVariable("DALVELIO_BIGDATA_TOKEN_URL", _server.Url + "/sts-down");
            var client = CreateClient();
            Environment.SetEnvironmentVariable("DALVELIO_BIGDATA_TOKEN_URL", _server.Url + "/sts");

            var ex = await Assert.ThrowsAsync<IxtelinBigDataException>(() => client.SendDataAsync("RZR_down", 0, "Install", "Start", "NoDevice"));

            Assert.Equal(HttpStatusCode.NotFound, Assert.IsType<HttpRequestException>(ex.InnerException).StatusCode);
            // Three tries by the client, three requests each by the provider; the constructor's
            // warm-up fetch may add its own at the same time.
            Assert.InRange(_server.Recorder.To("/sts-down").Count(), 9, 18);
        }
    }
}
