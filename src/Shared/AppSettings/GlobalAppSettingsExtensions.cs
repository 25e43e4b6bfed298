/*
 * Gives typed access to setting keys: each getter reads one key from a snapshot or an updater, and
 * each setter records a JSON value on an updater, which writes nothing until CommitAsync. Getters
 * for objects and lists replace a missing value with an empty one, while scalar getters give the
 * configured fallback or the type's default. The deployment-file guards throw NotFoundException,
 * which Program turns into 404, when a required file is absent.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Setup;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// The typed settings: getters read a snapshot (or an updater), setters write an updater.
    /// </summary>
    public static class GlobalAppSettingsExtensions
    {
        public static string AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("authentication.type");

        /// <summary>
        /// A missing "client" entry gives a record whose Global is null, and DeserializeGlobal then
        /// reads it as an empty object.
        /// </summary>
        public static ClientSettingsDto GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<ClientSettingsDto>("client") ?? new ClientSettingsDto(null);

        public static void SetClientSettings(this GlobalAppSettingsUpdater updater, ClientSettingsDto clientSettings) => updater.Set("client", clientSettings);

        /// <summary>
        /// A missing entry gives disabled screenshots with the other three fields null.
        /// </summary>
        public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<ScreenshotsSettings>("screenshots") ?? new ScreenshotsSettings(false, null, null, null);

        public static void SetScreenshotsSettings(this GlobalAppSettingsUpdater updater, ScreenshotsSettings settings) => updater.Set("screenshots", settings);

        /// <summary>
        /// Reading through the updater keeps changes already pending to "screenshots" and changes
        /// only Enabled, a read-modify-write that stays uncommitted.
        /// </summary>
        public static void SetScreenshotsEnabled(this GlobalAppSettingsUpdater updater, bool enabled) =>
            updater.SetScreenshotsSettings(updater.GetScreenshotsSettings() with { Enabled = enabled });

        /// <summary>
        /// "screenshots.blur" is a key separate from the "screenshots" object, so setting either
        /// one leaves the other unchanged.
        /// </summary>
        public static bool GetScreenshotsBlur(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("screenshots.blur");

        public static void SetScreenshotsBlur(this GlobalAppSettingsUpdater updater, bool blur) => updater.Set("screenshots.blur", blur);

        public static string GetEmailFromDisplayName(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("email.fromDisplayName");

        public static string GetEmailFromAddress(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("email.fromAddress");

        /// <summary>
        /// An unset id gives 0 unless configuration supplies one.
        /// </summary>
        public static int GetEmailSmtpProviderId(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int>("email.smtpProviderId");

        /// <summary>
        /// The type is nullable, so an unset port stays null instead of becoming 0.
        /// </summary>
        public static int? GetEmailPort(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<int?>("email.port");

        public static string GetEmailHostName(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("email.hostName");

        public static bool GetEmailSslEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("email.sslEnabled");

        public static string GetEmailUsername(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("email.username");

        public static string GetEmailPassword(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("email.password");

        /// <summary>
        /// A missing list comes back as a new empty list, and changes to it are stored only after
        /// they are passed to SetWorkTimeCustomWorkTime and committed.
        /// </summary>
        public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<List<CustomWorkTime>>("workTime.customWorkTime") ?? new List<CustomWorkTime>();

        public static void SetWorkTimeCustomWorkTime(this GlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes) =>
            updater.Set("workTime.customWorkTime", customWorkTimes);

        /// <summary>
        /// The legacy deployment file.
        /// </summary>
        public static JsonDeploymentFile GetDeploymentFile(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<JsonDeploymentFile>("deployment.file");

        /// <summary>
        /// The legacy file and the newer content are kept under separate keys, "deployment.file"
        /// and "deployment.content", so one setter never replaces the other.
        /// </summary>
        public static void SetDeploymentFile(this GlobalAppSettingsUpdater updater, JsonDeploymentFile file) => updater.Set("deployment.file", file);

        public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<DeploymentFileDto>("deployment.content");

        public static void SetDeploymentContent(this GlobalAppSettingsUpdater updater, DeploymentFileDto content) => updater.Set("deployment.content", content);

        /// <summary>
        /// A missing deployment file that is required is not found; otherwise nothing happens.
        /// </summary>
        public static void ThrowWhenNull(this DeploymentFileDto file, bool required = true) => ThrowWhenMissing(file, required);

        /// <summary>
        /// Applies the same missing-file check as ThrowWhenNull, here to the legacy file type.
        /// </summary>
        public static void VerifyAccess(this JsonDeploymentFile file, bool required = true) => ThrowWhenMissing(file, required);

        private static void ThrowWhenMissing(object file, bool required)
        {
            // When required is false, a null file is accepted silently.
            if (file == null && required)
                throw new NotFoundException("The deployment file has not been created.");
        }
    }
}
