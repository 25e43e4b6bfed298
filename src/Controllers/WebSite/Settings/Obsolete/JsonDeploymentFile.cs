/*
 * Models the legacy JSON deployment file as nested setting groups and turns it into a
 * ManicTimeSettings object. The constructor creates most groups in advance, so the conversion
 * reads them directly. Paths and Server stay null unless the JSON supplies them, so they are read
 * with null-conditional access. The conversion writes optional sections only for values that are
 * set or that differ from their defaults. It copies user-level flags straight into a
 * UserSettingsDto and hands the server block to SettingsServer.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class JsonDeploymentFile
    {
        public LicensingSettings Licensing { get; set; }

        public PathsSettings Paths { get; set; }

        public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; }

        public GeneralSettingses General { get; set; }

        public ScreenshotsSettingses Screenshots { get; set; }

        public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; }

        public TrackingSettings Tracking { get; set; }

        public DatabaseSettings Database { get; set; }

        public SettingsServer Server { get; set; }

        /// <summary>
        /// Paths and Server are not created here, which is why CreateManicTimeSettingsFromJson
        /// reaches them through ?. while the other groups are dereferenced directly.
        /// </summary>
        public JsonDeploymentFile()
        {
            Licensing = new LicensingSettings();
            Database = new DatabaseSettings();
            AutomaticVersionCheck = new AutomaticVersionCheckSettings();
            General = new GeneralSettingses();
            Screenshots = new ScreenshotsSettingses();
            PrivacyAndNotifications = new PrivacyAndNotificationsSettings();
            Tracking = new TrackingSettings();
        }

        public static ManicTimeSettings CreateManicTimeSettingsFromJson(JsonDeploymentFile jsonSettings)
        {
            var settings = new ManicTimeSettings();

            if (!string.IsNullOrEmpty(jsonSettings.Paths?.DataDir))
            {
                settings.DataDirectory = new ManicTimeSettingsDataDirectory { Path = jsonSettings.Paths.DataDir };
            }

            // A missing ShowTrayIcon counts as true, so a TrayIcon section is written only when
            // the JSON explicitly sets it to false.
            if (!jsonSettings.PrivacyAndNotifications.ShowTrayIcon.GetValueOrDefault(true))
            {
                settings.TrayIcon = new ManicTimeSettingsTrayIcon { Show = false };
            }

            if (!string.IsNullOrEmpty(jsonSettings.Database?.Password))
            {
                settings.Password = new ManicTimeSettingsValue { Value = jsonSettings.Database.Password };
            }

            // TimelinePublisher is set only when SyncInterval has a value; for example 120 yields
            // a publisher section with PublishInterval 120, while null leaves TimelinePublisher
            // unset.
            if (jsonSettings.Server?.SyncInterval != null)
            {
                settings.TimelinePublisher = new ManicTimeSettingsTimelinePublisher()
                {
                    PublishInterval = jsonSettings.Server?.SyncInterval,
                };
            }

            // These nullable values are copied as they are, so a null in the file stays null in
            // the user settings; only the schedule is converted to the legacy form.
            settings.UserSettings = new UserSettingsDto
            {
                AllowEdit = jsonSettings.General.AllowEdit,
                AllowOffTheRecord = jsonSettings.Tracking.AllowOffTheRecord,
                AwayWhenInactiveFor = jsonSettings.Tracking.AwayWhenInactiveFor,
                ComingFromAwayNotification = jsonSettings.PrivacyAndNotifications.ComingFromAwayNotification,
                EnableScreenshots = jsonSettings.Screenshots.EnableScreenshots,
                TrackPrivateBrowsing = jsonSettings.Tracking.TrackPrivateBrowsing,
                TrackingLists = jsonSettings.Tracking.TrackingLists,
                TrackingSchedule = LegacyTrackingScheduleDto.ToLegacyTrackingSchedule(jsonSettings.Tracking.Schedule),
            };

            // The license goes into the settings only when the string is non-empty; null and ""
            // both leave License unset.
            if (!string.IsNullOrEmpty(jsonSettings.Licensing.License))
            {
                settings.License = new ManicTimeSettingsValue { Value = jsonSettings.Licensing.License };
            }

            settings.Upgrade = new ManicTimeSettingsUpgrade { Check = jsonSettings.AutomaticVersionCheck.Enabled, };
            // Servers always gets exactly one element; when the file has no Server block that
            // element is null, because the mapper returns null for null input.
            settings.Servers = new[] { SettingsServer.CreateManicTimeSettingsServerFromJsonServer(jsonSettings.Server) };

            return settings;
        }
    }
}
