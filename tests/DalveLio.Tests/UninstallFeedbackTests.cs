using System;
using System.Collections.Generic;
using DalveLio.Core.Models;
using DalveLio.Hub;
using DalveLio.UI;
using DalveLio.UI.ViewModel;
using Xunit;

namespace DalveLio.Tests
{
    public class UninstallFeedbackTests
    {
        // The feedback popup's answer is cached under the lower-case name InstallerHub reads when
        // the app's uninstall finishes; the next showing starts with no reason.
        [Fact]
        public void FeedbackIsCachedForTheHubsUninstallEvent()
        {
            var feedback = new UninstallFeedbackViewModel();
            feedback.Start(new List<IxtelinServerApp> { new IxtelinServerApp { AppInternalName = "FeedbackApp" } });
            feedback.SelectedReason = UninstallReason.CrashOften;
            feedback.Description = "too often";
            feedback.SaveUninstallReason();

            Assert.Equal(Tuple.Create("CrashOften", "too often"), BigDataHelper.GetUninstallReasonCache("feedbackapp"));

            feedback.Start(new List<IxtelinServerApp> { new IxtelinServerApp { AppInternalName = "FeedbackApp" } });
            feedback.SaveUninstallReason();
            Assert.Equal(Tuple.Create<string, string>(null, null), BigDataHelper.GetUninstallReasonCache("feedbackapp"));
            BigDataHelper.ResetUninstallReasonCache("feedbackapp");
        }
    }
}
