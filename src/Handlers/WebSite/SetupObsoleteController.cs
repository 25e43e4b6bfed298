/*
 * Builds, reads and checks client deployment settings for a setup page, with its endpoints under
 * ui-api/setup-obsolete. Get converts the stored deployment file into a ManicTimeSettings object.
 * CheckUser validates a DOMAIN\name login against a domain. Post turns form fields into a new
 * JsonDeploymentFile and carries over kept passwords from the stored file. It saves the result to
 * global scope unless the ModifyNotAllowed operation is authorized, then returns it as a
 * downloadable XML file. The global app settings snapshot is the shared source of the stored file.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Handlers.WebSite
{
    [Route("ui-api/setup-obsolete")]
    public class SetupObsoleteController : Controller
    {
        /// <summary>
        /// Gates the CreateSetup and ModifyNotAllowed operations that every action checks.
        /// </summary>
        private readonly IAuthorizer _authorizer;
        /// <summary>
        /// Supplies the stored deployment file through GetSnapshot and the updater used to replace
        /// it.
        /// </summary>
        private readonly GlobalAppSettings _globalAppSettings;


        public SetupObsoleteController(IAuthorizer authorizer, GlobalAppSettings globalAppSettings)
        {
            _authorizer = authorizer;
            _globalAppSettings = globalAppSettings;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<object> Get(CancellationToken cancellationToken)
        {
            // The authorization check runs before anything is read from the stored file.
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

            var file = _globalAppSettings.GetSnapshot().GetDeploymentFile();
            // With no stored deployment file, the response body is null rather than an empty
            // settings object.
            if (file == null) return null;

            // The read path calls VerifyAccess with true, while the check and save paths call it
            // with false.
            file.VerifyAccess(true);

            var settings = JsonDeploymentFile.CreateManicTimeSettingsFromJson(file);

            return settings;
        }

        [Authorize]
        [HttpGet]
        [Route("checkUser")]
        public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            
            // When ModifyNotAllowed is authorized, the method answers true without contacting any
            // domain, and the CreateSetup assertion is skipped.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken)) return true;
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);
            
            try
            {
                if (string.IsNullOrEmpty(clientUsername)) return false;

                // The name must have exactly one backslash: "DOMAIN\name" splits into two parts,
                // while "name" or "a\b\c" returns false.
                var parts = clientUsername.Split('\\');
                if (parts.Length != 2) return false;

                // If the client password is not being changed, the password already stored in the
                // deployment file's Server section is validated instead of the one sent in the
                // request.
                if (!updateClientPassword)
                {

                    var settings = _globalAppSettings.GetSnapshot().GetDeploymentFile();
                    settings.VerifyAccess(false);
                    clientPassword = settings?.Server?.Password;
                }

                // The first part is used as the domain name and the second as the user name passed
                // to ValidateCredentials.
                using var context = new PrincipalContext(ContextType.Domain, parts[0]);
                return context.ValidateCredentials(parts[1], clientPassword);
            }
            catch (Exception exc)
            {
                // Any exception, such as an unreachable domain, is logged and reported as a failed
                // check instead of an error response.
                ApplicationLog.WriteError(exc);
                return false;
            }
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public async Task<object> Post(string licenseType, string licenseName, string licenseKey, string serverUrl, bool publishTagTimeline, bool publishTagTimelineLegacy, bool publishComputerUsageTimeline,
            bool publishApplicationsTimeline, bool publishDocumentsTimeline, bool publishScreenshots, string loadTagsFromServerOption, string publishInterval, bool hideIcon,
            string password, bool allowUserSettingsEdit, bool allowUserOffTheRecord, string dataFolderOption, string dataFolder, bool checkForNewVersion, int awayWhenInactiveFor, bool showAwayView,
            bool enableScreenshots, bool trackPrivateBrowsing, bool trackingScheduleEnabled, string[] trackingScheduleWeekdays, string trackingScheduleFrom, string trackingScheduleTo,
            string applicationTracking, string applicationsList, string webSiteTracking, string webSitesList, string logOnAs, string clientUsername, string clientPassword, bool updateClientPassword,
            bool updatePassword)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, CancellationToken.None);

            // Each call starts from a fresh file, so settings not sent in this request are not
            // carried over from the stored file, apart from the passwords handled in
            // SaveSetupSettingsJsonAsync.
            var newDeploymentFile = new JsonDeploymentFile();


            // A data folder is written only for the "custom" option with a non-empty path;
            // otherwise Paths keeps its default.
            if (dataFolderOption == "custom" && !string.IsNullOrEmpty(dataFolder))
            {
                newDeploymentFile.Paths = new PathsSettings
                {
                    DataDir = dataFolder
                };
            }

            if (hideIcon)
            {
                newDeploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;
            }

            // A whitespace-only password counts as none; a real one is stored trimmed.
            if (!string.IsNullOrEmpty(password?.Trim()))
            {
                newDeploymentFile.Database = new DatabaseSettings { Password = password.Trim() };
            }

            newDeploymentFile.General.AllowEdit = allowUserSettingsEdit;


            ParseJsonTrackingSchedule(newDeploymentFile, trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom, trackingScheduleTo);

            newDeploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;
            newDeploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;


            ParseJsonTrackingLists(newDeploymentFile, applicationTracking, applicationsList, webSiteTracking, webSitesList);
            newDeploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;

            newDeploymentFile.Screenshots.EnableScreenshots = enableScreenshots;

            // A full license is stored as "name\nkey": for example, name " Team " and key "ABC"
            // give "Team\nABC". If either part is blank, or licenseType is neither "license" nor
            // "trial", License is left unset.
            if (licenseType == "license")
            {
                if (!string.IsNullOrEmpty(licenseKey?.Trim()) && !string.IsNullOrEmpty(licenseName?.Trim()))
                    newDeploymentFile.Licensing.License = $"{licenseName.Trim()}\n{licenseKey.Trim()}";
            }
            else if (licenseType == "trial")
            {
                newDeploymentFile.Licensing.License = "trial";
            }

            newDeploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;
            // The away notification is shown only while the tray icon is visible, so hideIcon true
            // forces it off whatever showAwayView says.
            newDeploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;

            // Without a server URL, all publishing and log-on fields are ignored and no Server
            // section is written.
            if (!string.IsNullOrEmpty(serverUrl?.Trim()))
            {
                var settingsServer = new SettingsServer
                {
                    Url = serverUrl.Trim()
                };

                var timelines = new List<SettingsServerTimelineDto>();

                // The tag timeline's Home is "server" unless the legacy flag is set, which leaves
                // it null like the other timelines.
                if (publishTagTimeline)
                    timelines.Add(new SettingsServerTimelineDto { Home = publishTagTimelineLegacy ? null : "server", SchemaName = "ManicTime/Tags" });

                if (publishComputerUsageTimeline)
                    timelines.Add(new SettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/ComputerUsage" });

                if (publishApplicationsTimeline)
                    timelines.Add(new SettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/Applications" });

                if (publishDocumentsTimeline)
                    timelines.Add(new SettingsServerTimelineDto { Home = null, SchemaName = "ManicTime/Documents" });

                settingsServer.Timelines = timelines.ToArray();
                settingsServer.PublishScreenshots = publishScreenshots;

                // A missing or non-numeric interval leaves SyncInterval at its default.
                if (int.TryParse(publishInterval, out var publishIntervalInt))
                    settingsServer.SyncInterval = publishIntervalInt;

                // The option "skip" leaves ApproveTagsType unset; any other value goes through
                // ApprovedTagTypeMapper.
                if (loadTagsFromServerOption != "skip")
                    settingsServer.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);

                // Credentials are set only for "custom" with a non-blank username. The password
                // here may still be replaced by the stored one during saving.
                if (logOnAs == "custom")
                {
                    if (!string.IsNullOrEmpty(clientUsername?.Trim()))
                    {
                        settingsServer.Username = clientUsername.Trim();
                        settingsServer.Password = clientPassword;
                    }
                }

                newDeploymentFile.Server = settingsServer;
            }

            // Saving returns the same file object after the password merge, so the download
            // reflects the merged passwords.
            var newDeploymentFileJson = await SaveSetupSettingsJsonAsync(newDeploymentFile, updatePassword, updateClientPassword, CancellationToken.None);

            var settings = JsonDeploymentFile.CreateManicTimeSettingsFromJson(newDeploymentFileJson);
            // The settings are serialized to XML, encoded as UTF-8 and returned as an attachment
            // named ManicTimeSettings.xml.
            var serializer = new MemoryXmlSerializer<ManicTimeSettings>();
            var xml = serializer.Serialize(settings, false, true, true);
            var memoryStream = new MemoryStream(new UTF8Encoding(true).GetBytes(xml));
            Response.ContentType = MediaTypes.ApplicationXml;
            Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");
            return memoryStream;
        }

        /// <summary>
        /// Merges kept secrets from the stored file into the new one, then persists it when
        /// modification is allowed. The file is returned either way.
        /// </summary>
        private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();

            if (deploymentFile != null)
            {
                deploymentFile.VerifyAccess(false);
            }

            // Without a client password update, the server password becomes null when there is no
            // username. Otherwise it takes the previously stored server password, which is null if
            // nothing was stored.
            if (!updateClientPassword)
            {
                if (newDeploymentFile.Server != null)
                    newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username)
                        ? null
                        : deploymentFile?.Server?.Password;
            }

            // Without a password update, a non-empty database password from the form is replaced
            // by the stored one; if the form sent none, Database stays unset.
            if (!updatePassword)
            {
                //save previous password
                if (!string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
                    newDeploymentFile.Database.Password = deploymentFile?.Database?.Password;
            }

            newDeploymentFile.VerifyAccess();

            // When ModifyNotAllowed is authorized nothing is committed, but Post still returns the
            // built file for download.
            if (!await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
            {
                // The updater is disposed only after CommitAsync has run.
                using var update = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
                update.SetDeploymentFile(newDeploymentFile);
                await update.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            return newDeploymentFile;
        }

        /// <summary>
        /// Splits text into lines, drops empty ones and trims the rest; null input yields null,
        /// which leaves the list unset.
        /// </summary>
        private string[] SplitTrackingList(string value)
        {
            return value?.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
        }

        private void ParseJsonTrackingSchedule(JsonDeploymentFile jsonDeploymentFile, bool trackingScheduleEnabled, string[] trackingScheduleWeekdays, string trackingScheduleFrom,
            string trackingScheduleTo)
        {
            // A disabled schedule or missing weekdays leaves Schedule null, so tracking is not
            // limited by time.
            if (!trackingScheduleEnabled || trackingScheduleWeekdays == null)
            {
                return;
            }

            // TimeSpan.Parse throws on malformed times; "8:30" becomes 08:30 through the hh\:mm
            // format below.
            var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
            var trackTo = TimeSpan.Parse(trackingScheduleTo);

            jsonDeploymentFile.Tracking.Schedule = new TrackingScheduleDto();
            // Each weekday string is parsed as an int, and each day gets one window. For example,
            // ["1","2"] with 09:00–17:00 gives two days, each tracking 09:00–17:00.
            jsonDeploymentFile.Tracking.Schedule.Days = trackingScheduleWeekdays.Select(i => new Day(int.Parse(i), new[] { new TrackingEnabledDto($"{trackFrom:hh\\:mm}", $"{trackTo:hh\\:mm}") }
            )
                ).ToArray();
        }

        private void ParseJsonTrackingLists(JsonDeploymentFile jsonDeploymentFile, string applicationTracking, string applicationsList, string webSiteTracking, string webSitesList)
        {
            // TrackingLists is created only when at least one category is not "all". "only" fills
            // a whitelist, "except" fills a blacklist, and any other value leaves that list null.
            var isApplicationAll = applicationTracking == "all";
            var isWebSiteAll = webSiteTracking == "all";

            if (!isApplicationAll || !isWebSiteAll)
            {
                jsonDeploymentFile.Tracking.TrackingLists = new TrackingListsDto
                {
                    IncludeChildProcesses = false
                };

                if (applicationTracking == "only")
                    jsonDeploymentFile.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
                else if (applicationTracking == "except")
                    jsonDeploymentFile.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);

                if (webSiteTracking == "only")
                    jsonDeploymentFile.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSitesList);
                else if (webSiteTracking == "except")
                    jsonDeploymentFile.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSitesList);
            }
        }
    }
}
