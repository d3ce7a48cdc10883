/*
 * Sends big-data events through BigDataHelper.SendBigData with a KinesisBigDataClient aimed at the
 * fixture's in-process server, then reads back what that server recorded and checks which events
 * went out and with what fields. One ServerFixture serves the whole class, so the recorded events
 * pile up across tests. Each test therefore uses its own app name and filters the recorded events
 * by that app's public name. Beyond the server, the tests share process-wide state: environment
 * variables, InternalToPublicMapping and BigDataHelper's static caches.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DalveLio.Core.Bigdata;
using DalveLio.Core.Bigdata.IxtelinData;
using DalveLio.Core.Common;
using DalveLio.Hub;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace DalveLio.Tests
{
    // The big-data settings are process-wide, so these run apart from the other classes.
    [CollectionDefinition(nameof(HubBigDataTests), DisableParallelization = true)]
    public class HubBigDataCollection
    {
    }

    /// <summary>
    /// Sharing the collection defined above keeps these tests off parallel threads. That matters
    /// because each constructor rewrites environment variables that the client reads.
    /// </summary>
    [Collection(nameof(HubBigDataTests))]
    public class HubBigDataTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _server;
        private readonly KinesisBigDataClient _client;

        /// <summary>
        /// xUnit builds a new instance for every test, so the variables are set again and a fresh
        /// client is made each time, while the fixture stays the same.
        /// </summary>
        public HubBigDataTests(ServerFixture server)
        {
            _server = server;
            // Both variables are set before the client is constructed, so the client is created
            // while they point at the fixture's URL.
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", server.Url);
            Environment.SetEnvironmentVariable("DALVELIO_BIGDATA_TOKEN_URL", server.Url + "/sts");
            // As InstallerHub.ConfigureServices creates it.
            _client = new KinesisBigDataClient("2.1.0.5", null);
        }

        /// <summary>
        /// Fixes the promote method to DirectlyDownload and the social platform to None, so only
        /// the options, category, action, app and reason fields vary between tests.
        /// </summary>
        private Task Send(StartupOption options, IxtelinEventCategory category, IxtelinEventAction action, string app, string reason = null, string description = null)
        {
            return BigDataHelper.SendBigData(NullLogger.Instance, _client, options, category, action, IxtelinEventPromoteMethod.DirectlyDownload, app, IxtelinSocialPlatform.None, reason, description);
        }

        // No account folder here, so every event goes with the unauthenticated uuid.
        private JsonElement[] Events(string app) => _server.KinesisEvents()
            .Where(e => e.GetProperty("EventDimensions").GetProperty("ToApps")[0].GetString() == app).ToArray();

        [Fact]
        public async Task EventIsSentOncePerKeyWithPublicNames()
        {
            // The recorded ToApps value is the public name, so the mapping must exist before
            // sending or Events("Once App") finds nothing.
            IxtelinAppNamesMapping.InternalToPublicMapping["onceapp"] = "Once App";
            var options = new StartupOption { AppInternalName = IxtelinAppNamesConst.Anne, ShowDevice = true };

            await Send(options, IxtelinEventCategory.Promo, IxtelinEventAction.Finished, "onceapp");
            // Same category, action and app as the line before, so the sent-event cache drops it.
            // The Install event on the next line has a different key and goes out.
            await Send(options, IxtelinEventCategory.Promo, IxtelinEventAction.Finished, "onceapp");
            await Send(options, IxtelinEventCategory.Install, IxtelinEventAction.Finished, "onceapp");

            var sent = Events("Once App");
            Assert.Equal(new[] { "Promo", "Install" }, sent.Select(e => e.GetProperty("EventCategory").GetString()));
            // ShowDevice = true gives the label HaveDevice; without it the label is NoDevice, as
            // the next test shows.
            Assert.Equal("HaveDevice", sent[0].GetProperty("EventLabel").GetString());
            Assert.Equal("Ixtelin Synapse", sent[0].GetProperty("EventDimensions").GetProperty("FromApp").GetString());
            // Outside silent and uninstall mode, the promote method passed in by Send is what
            // appears as DistributeType.
            Assert.Equal("DirectlyDownload", sent[0].GetProperty("EventDimensions").GetProperty("DistributeType").GetString());
        }

        [Fact]
        public async Task UninstallModeSendsConfirmationAgainAfterRetrievalButNoDownload()
        {
            IxtelinAppNamesMapping.InternalToPublicMapping["confirmapp"] = "Confirm App";
            // IsUninstall changes the outgoing fields checked at the end of this test, even though
            // Send still passes DirectlyDownload.
            var options = new StartupOption { AppInternalName = IxtelinAppNamesConst.Anne, IsUninstall = true };

            await Send(options, IxtelinEventCategory.Admin, IxtelinEventAction.UninstallConfirmed, "confirmapp");
            await Send(options, IxtelinEventCategory.Admin, IxtelinEventAction.FileRetrieved, "confirmapp");
            // A FileRetrieved event in between lets the same UninstallConfirmed key be sent a
            // second time.
            await Send(options, IxtelinEventCategory.Admin, IxtelinEventAction.UninstallConfirmed, "confirmapp");
            // Expected to be dropped: in uninstall mode, the three Admin events are the only ones
            // recorded.
            await Send(options, IxtelinEventCategory.Download, IxtelinEventAction.Finished, "confirmapp");

            var sent = Events("Confirm App");
            Assert.Equal(new[] { "UninstallConfirmed", "FileRetrieved", "UninstallConfirmed" }, sent.Select(e => e.GetProperty("EventAction").GetString()));
            // In uninstall mode FromApp is empty and DistributeType is IxtelinCentralManually. The
            // label is NoDevice because ShowDevice is left false.
            Assert.All(sent, e => Assert.Equal(("", "IxtelinCentralManually", "NoDevice"), (e.GetProperty("EventDimensions").GetProperty("FromApp").GetString(),
                e.GetProperty("EventDimensions").GetProperty("DistributeType").GetString(), e.GetProperty("EventLabel").GetString())));
        }

        // As InstallerHub sends the uninstall event: with the reason cached for the app.
        [Fact]
        public async Task CachedUninstallReasonGoesWithTheUninstallEvent()
        {
            IxtelinAppNamesMapping.InternalToPublicMapping["reasonapp"] = "Reason App";
            // A second set for the same app replaces the first, so Item1 is "not needed" and Item2
            // is "second".
            BigDataHelper.SetUninstallReasonCache("reasonapp", "too slow", "first");
            BigDataHelper.SetUninstallReasonCache("reasonapp", "not needed", "second");
            var reason = BigDataHelper.GetUninstallReasonCache("reasonapp");

            // IsSilent turns the DistributeType into SilentDownload.
            await Send(new StartupOption { AppInternalName = IxtelinAppNamesConst.Anne, IsSilent = true }, IxtelinEventCategory.Uninstall, IxtelinEventAction.Finished, "reasonapp", reason.Item1, reason.Item2);
            // Resetting removes the entry, so the lookup after sending returns null rather than an
            // empty pair.
            BigDataHelper.ResetUninstallReasonCache("reasonapp");

            var dimensions = Events("Reason App").Single().GetProperty("EventDimensions");
            Assert.Equal(("not needed", "second", "SilentDownload"), (dimensions.GetProperty("UninstallReason").GetString(),
                dimensions.GetProperty("UninstallReasonOptionDescription").GetString(), dimensions.GetProperty("DistributeType").GetString()));
            Assert.Null(BigDataHelper.GetUninstallReasonCache("reasonapp"));
        }

        [Fact]
        public void PromoteMethodFollowsTheAppNamesAndWhatWasShown()
        {
            var none = IxtelinSocialPlatform.None;
            BigDataHelper.SentBigDataCacheDict[Tuple.Create("General", "ViewImpression", "PromoCard", "cardapp", none)] = true;
            BigDataHelper.SentBigDataCacheDict[Tuple.Create("General", "Exchange", "PromoPopup", "cardapp", none)] = true;
            BigDataHelper.SentBigDataCacheDict[Tuple.Create("General", "Exchange", "PromoPopup", "popupapp", none)] = true;

            // An empty second argument gives IxtelinCentralManually whatever the app is.
            Assert.Equal(IxtelinEventPromoteMethod.IxtelinCentralManually, BigDataHelper.GetPromoteMethod("anyapp", ""));
            // "Anne" against "anne" still counts as the same app, so the match ignores case.
            Assert.Equal(IxtelinEventPromoteMethod.DirectlyDownload, BigDataHelper.GetPromoteMethod("Anne", "anne"));
            // "CardApp" finds the lower-case "cardapp" key, so the app name is matched without
            // regard to case.
            Assert.Equal(IxtelinEventPromoteMethod.PromoCard, BigDataHelper.GetPromoteMethod("CardApp", "anne"));
            Assert.Equal(IxtelinEventPromoteMethod.PromoPopup, BigDataHelper.GetPromoteMethod("popupapp", "anne"));
            // An app with no cached promo entry, like otherapp, falls through to GeneralMethod2.
            Assert.Equal(IxtelinEventPromoteMethod.GeneralMethod2, BigDataHelper.GetPromoteMethod("otherapp", "anne"));
            // An installed app without an internal name.
            Assert.Equal(IxtelinEventPromoteMethod.GeneralMethod2, BigDataHelper.GetPromoteMethod(null, "anne"));
        }
    }
}
