/*
 * Builds and sends analytics events about app installs, uninstalls and promotions, and holds the
 * process-wide state those events rely on. SendBigData skips any event whose five-part key is
 * already in SentBigDataCacheDict, resolves the source and target public names, picks the
 * distribution type from the startup options, and sends the event under the most recently accessed
 * account folder name. GetPromoteMethod reads that same cache back to tell whether an app was
 * reached through a promo card or a popup, so those events must already have been sent when it is
 * asked. A separate lock-guarded cache holds each app's uninstall reason and description.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using DalveLio.Core;
using Microsoft.Extensions.Logging;
using DalveLio.CompatibleV1;
using DalveLio.Core.Bigdata;
using DalveLio.Core.Bigdata.IxtelinData;
using DalveLio.Core.Models;
using DalveLio.Core.Common;

namespace DalveLio.Hub
{
    public class BigDataHelper
    {
        /// <summary>
        /// Guards only the uninstall reason cache and its three accessors.
        /// </summary>
        private static readonly object _lock = new object();
        // uninstall + ixtelin app
        public static Dictionary<Tuple<string, string, string, string, IxtelinSocialPlatform>, bool> SentBigDataCacheDict = new Dictionary<Tuple<string, string, string, string, IxtelinSocialPlatform>, bool>();
        /// <summary>
        /// Maps an app name, matched exactly as given, to its (reason, description) pair.
        /// </summary>
        private static Dictionary<string, Tuple<string, string>> UninstallReasonCacheDict = new Dictionary<string, Tuple<string, string>>();

        /// <summary>
        /// Resolves an alias to an internal name, then the internal name to a public name. When
        /// neither mapping knows the name, the result is the mappings' default value, not the
        /// input.
        /// </summary>
        private static string GetAppPublicNameFromInternalName(string appInternalOrAliasName)
        {
            if (string.IsNullOrEmpty(appInternalOrAliasName))
            {
                return string.Empty;
            }

            var internalName = string.Empty;
            // The alias lookup uses a lower-cased key, and a miss leaves internalName empty so the
            // input is used as the internal name.
            IxtelinAppNamesMapping.AliasMapping.TryGetValue(appInternalOrAliasName.ToLower(), out internalName);

            if (string.IsNullOrEmpty(internalName))
            {
                // It is not in mapping, so it should be internalName directly.
                internalName = appInternalOrAliasName;
            }

            // The local mapping is searched case-insensitively first; only when it gives nothing
            // is the shared mapping tried with a lower-cased key.
            var publicName = IxtelinAppNamesMapping.InternalToPublicMappingLocal.FirstOrDefault(p => string.Equals(p.Key, internalName, System.StringComparison.InvariantCultureIgnoreCase)).Value;
            if (string.IsNullOrEmpty(publicName))
            {
                IxtelinAppNamesMapping.InternalToPublicMapping.TryGetValue(internalName.ToLower(), out publicName);
            }

            return publicName;
        }

        public static async Task SendBigData(ILogger log, KinesisBigDataClient kinesisBigDataClient, StartupOption startupOptions,
            IxtelinEventCategory ixtelinEventCategory, IxtelinEventAction ixtelinEventAction, IxtelinEventPromoteMethod ixtelinEventPromoteMethod, 
            string operatedAppInternalName, IxtelinSocialPlatform socialPlatform = IxtelinSocialPlatform.None, 
            string uninstallReason = null, string uninstallFeedbackDescription = null)
        {
            try
            {
                // Tuple equality compares strings exactly, so "Chroma" and "chroma" make two
                // different keys and the same event can be sent once for each.
                var bigDataCacheKey = Tuple.Create(ixtelinEventCategory.ToString(), ixtelinEventAction.ToString(), ixtelinEventPromoteMethod.ToString(), operatedAppInternalName, socialPlatform);
                // When both the UninstallConfirmed and the FileRetrieved entries exist for the
                // same method, app and platform, the UninstallConfirmed entry is dropped. For
                // example, after confirm, then retrieve, then another confirm, the second confirm
                // is sent too.
                var openModifyKey = Tuple.Create(IxtelinEventCategory.Admin.ToString(), IxtelinEventAction.UninstallConfirmed.ToString(), ixtelinEventPromoteMethod.ToString(), operatedAppInternalName, socialPlatform);
                var downloadStartKey = Tuple.Create(IxtelinEventCategory.Admin.ToString(), IxtelinEventAction.FileRetrieved.ToString(), ixtelinEventPromoteMethod.ToString(), operatedAppInternalName, socialPlatform);
                if (SentBigDataCacheDict.ContainsKey(openModifyKey) && SentBigDataCacheDict.ContainsKey(downloadStartKey))
                {
                    // reset the key so that the event can be sent again
                    SentBigDataCacheDict.Remove(openModifyKey);
                }

                if (SentBigDataCacheDict.ContainsKey(bigDataCacheKey))
                {
                    return;
                }

                // The key is recorded before anything else happens, so an event that later throws
                // or is skipped for uninstall still counts as sent and is never retried.
                SentBigDataCacheDict.Add(bigDataCacheKey, true);

                var fromAppName = GetAppPublicNameFromInternalName(startupOptions.AppInternalName);
                var toAppName = GetAppPublicNameFromInternalName(operatedAppInternalName);
                // No source app is reported when an app promotes itself or the install was started
                // by hand from Ixtelin Central. A null AppInternalName or operatedAppInternalName
                // throws here and is logged by the catch.
                if (startupOptions.AppInternalName.ToLower() == operatedAppInternalName.ToLower() || ixtelinEventPromoteMethod == IxtelinEventPromoteMethod.IxtelinCentralManually)
                {
                    fromAppName = "";
                }

                // Silent wins over uninstall: with IsSilent and IsUninstall both true, the type is
                // SilentDownload, while the uninstall branch below still blanks the source app and
                // drops Download events.
                var promoteMethod = ixtelinEventPromoteMethod;
                if (startupOptions.IsSilent)
                {
                    promoteMethod = IxtelinEventPromoteMethod.SilentDownload;
                }
                else if (startupOptions.IsUninstall)
                {
                    promoteMethod = IxtelinEventPromoteMethod.IxtelinCentralManually;
                }

                if (startupOptions.IsUninstall)
                {
                    fromAppName = "";
                    if (ixtelinEventCategory == IxtelinEventCategory.Download)
                    {
                        // no need to upload download event in uninstall scenario
                        return;
                    }
                }

                // The label records whether the startup options showed a device.
                var customizedEventLabel = IxtelinEventLabel.HaveDevice;
                if (!startupOptions.ShowDevice)
                {
                    customizedEventLabel = IxtelinEventLabel.NoDevice;
                }

                // DistributeType holds the enum name as text, and ToApps is always a one-item list
                // with the target's public name.
                Dictionary<IxtelinEventDimensionKey, object> extraEventDimensionInfos = new Dictionary<IxtelinEventDimensionKey, object>
                {
                    { IxtelinEventDimensionKey.DistributeType, Enum.GetName(typeof(IxtelinEventPromoteMethod), promoteMethod) },
                    { IxtelinEventDimensionKey.FromApp, fromAppName},
                    { IxtelinEventDimensionKey.ToApps, new List<string>(){toAppName} },
                };

                // The optional dimensions are added only when a value is supplied, so the event
                // carries no empty keys for them.
                if (socialPlatform != IxtelinSocialPlatform.None)
                {
                    extraEventDimensionInfos.Add(IxtelinEventDimensionKey.SocialPlatform, Enum.GetName(typeof(IxtelinSocialPlatform), socialPlatform));
                }

                if (!string.IsNullOrEmpty(uninstallReason))
                {
                    extraEventDimensionInfos.Add(IxtelinEventDimensionKey.UninstallReason, uninstallReason);
                }

                if (!string.IsNullOrEmpty(uninstallFeedbackDescription))
                {
                    extraEventDimensionInfos.Add(IxtelinEventDimensionKey.UninstallReasonOptionDescription, uninstallFeedbackDescription);
                }
                var customizedEventData = IxtelinEventDataItem.CreateDataItem(ixtelinEventCategory, ixtelinEventAction, customizedEventLabel, extraEventDimensionInfos);

                // This encoder leaves non-Latin text unescaped in the log. These options only
                // shape the log line, not the data sent.
                var serializeOptions = new JsonSerializerOptions
                {
                    Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                    WriteIndented = true
                };
                log.LogInformation("bigdata:{0}", JsonSerializer.Serialize(customizedEventData, serializeOptions));

                // An empty string is used when no account folder is found.
                var lastLoginIxtelinUuid = GetLastLoginIxtelinUuid();
                await kinesisBigDataClient.SendDataAsync(lastLoginIxtelinUuid, customizedEventData);
            }
            catch (System.Exception ex)
            {
                // Every failure is swallowed here, so callers never see that an event was not
                // sent.
                log.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Overwrites any earlier reason stored for the same app.
        /// </summary>
        public static void SetUninstallReasonCache(string appInternalName, string reason, string description)
        {
            lock (_lock)
            {
                var reasonInfo = new Tuple<string, string>(reason, description);
                if (UninstallReasonCacheDict.ContainsKey(appInternalName))
                {
                    UninstallReasonCacheDict[appInternalName] = reasonInfo;
                }
                else
                {
                    UninstallReasonCacheDict.Add(appInternalName, reasonInfo);
                }
            }
        }

        /// <summary>
        /// Does nothing when the app has no entry.
        /// </summary>
        public static void ResetUninstallReasonCache(string appInternalName)
        {
            // UninstallReasonCacheDict only will be reset in uninstall process
            lock (_lock)
            {
                UninstallReasonCacheDict.Remove(appInternalName);
            }
        }

        /// <summary>
        /// Returns null when no reason was stored for the app.
        /// </summary>
        public static Tuple<string, string> GetUninstallReasonCache(string appInternalName)
        {
            lock (_lock)
            {
                UninstallReasonCacheDict.TryGetValue(appInternalName, out var reasonInfo);
                return reasonInfo;
            }
        }

        /// <summary>
        /// True only if a General/ViewImpression/PromoCard event with no social platform was
        /// already recorded under the lower-cased name. An event recorded with a mixed-case name
        /// does not match.
        /// </summary>
        public static bool IsFromPromoCard(string appInternalName)
        {
            if (string.IsNullOrEmpty(appInternalName))
            {
                return false;
            }

            var promoCardOpenMainUi = Tuple.Create(IxtelinEventCategory.General.ToString(), IxtelinEventAction.ViewImpression.ToString(), IxtelinEventPromoteMethod.PromoCard.ToString(), appInternalName.ToLower(), IxtelinSocialPlatform.None);
            if (BigDataHelper.SentBigDataCacheDict.ContainsKey(promoCardOpenMainUi))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same test as IsFromPromoCard, but for a General/Exchange/PromoPopup event.
        /// </summary>
        public static bool IsFromPromoPopup(string appInternalName)
        {
            if (string.IsNullOrEmpty(appInternalName))
            {
                return false;
            }

            var popupExchangeAlertData = Tuple.Create(IxtelinEventCategory.General.ToString(), IxtelinEventAction.Exchange.ToString(), IxtelinEventPromoteMethod.PromoPopup.ToString(), appInternalName.ToLower(), IxtelinSocialPlatform.None);
            if (BigDataHelper.SentBigDataCacheDict.ContainsKey(popupExchangeAlertData))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks in a fixed order: no primary app, then a case-insensitive match with the primary
        /// app, then the promo card, then the popup, and otherwise GeneralMethod2. For example,
        /// ("Chroma", "chroma") gives DirectlyDownload even if a promo card event was recorded.
        /// </summary>
        public static IxtelinEventPromoteMethod GetPromoteMethod(string appInternalName, string primaryAppName)
        {
            // A missing primary app means the install started from Ixtelin Central itself.
            if (string.IsNullOrEmpty(primaryAppName))
            {
                return IxtelinEventPromoteMethod.IxtelinCentralManually;
            }

            // A null appInternalName matches none of the cases below.
            if (appInternalName?.ToLower() == primaryAppName.ToLower())
            {
                return IxtelinEventPromoteMethod.DirectlyDownload;
            }
            else if (IsFromPromoCard(appInternalName?.ToLower()))
            {
                return IxtelinEventPromoteMethod.PromoCard;
            }
            else if (IsFromPromoPopup(appInternalName?.ToLower()))
            {
                return IxtelinEventPromoteMethod.PromoPopup;
            }

            return IxtelinEventPromoteMethod.GeneralMethod2;
        }

        /// <summary>
        /// Returns the name of the account subfolder containing "RZR_" that has the latest
        /// last-access time. It returns an empty string when the folder is missing, nothing
        /// matches, or reading the directories throws.
        /// </summary>
        private static string GetLastLoginIxtelinUuid()
        {
            if (Directory.Exists(Config.IxtelinCentralAccountPath))
            {
                try
                {
                    var folders = Directory.GetDirectories(Config.IxtelinCentralAccountPath);
                    if (folders?.Length > 0)
                    {
                        var lastAccessFolder = folders.ToList().Where(folder => folder.Contains("RZR_")).OrderByDescending(folder => Directory.GetLastAccessTime(folder)).FirstOrDefault();
                        if (string.IsNullOrEmpty(lastAccessFolder))
                        {
                            return string.Empty;
                        }

                        return Path.GetFileName(lastAccessFolder);
                    }    
                }
                catch (System.Exception)
                {
                    return string.Empty;
                }
            }

            return string.Empty;
        }
    }
}
