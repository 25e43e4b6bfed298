/*
 * Serves the UI API that reads and saves screenshot settings for authenticated users. Both actions
 * require EditScreenshotsSettings authorization. The GET reads a fresh global settings snapshot,
 * and the POST writes through an updater whose changes take effect only after CommitAsync. Under
 * OpenIdConnect authentication, only the enabled flag and blur are returned and only blur can be
 * saved. Otherwise the directory and retention days are also returned and stored.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using System.Threading;
using System.Threading.Tasks;
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Screenshots
{
    [Route("ui-api/screenshotsSettings")]
    [Authorize]
    public class ScreenshotsSettingsController : Microsoft.AspNetCore.Mvc.Controller
    {
        private readonly IAuthorizer _authorizer;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IMultitenancySettings _multitenancySettings;

        public ScreenshotsSettingsController
        (
            IAuthorizer authorizer,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            GlobalAppSettings globalAppSettings,
            IMultitenancySettings multitenancySettings
        )
        {
            _authorizer = authorizer;
            _appSettingsSnapshot = appSettingsSnapshot;
            _globalAppSettings = globalAppSettings;
            _multitenancySettings = multitenancySettings;
        }

        [HttpGet]
        [Route("")]
        public async Task<ScreenshotsSettingsViewModel> GetScreenshotsSettings(CancellationToken cancellationToken)
        {
            var appSettingsSnapshot = _globalAppSettings.GetSnapshot();

            await _authorizer.AssertAuthorizationAsync(Operation.EditScreenshotsSettings, CancellationToken.None);

            var screenshotsSettings = appSettingsSnapshot.GetScreenshotsSettings();

            // For OpenIdConnect the view model leaves Dir and KeepDays at null, so the UI receives
            // only the enabled state and blur.
            if (appSettingsSnapshot.AuthenticationType() == "OpenIdConnect")
            {
                return new ScreenshotsSettingsViewModel
                {
                    Enabled = screenshotsSettings.Enabled,
                    Blur = appSettingsSnapshot.GetScreenshotsBlur()
                };
            }
            return new ScreenshotsSettingsViewModel
            {
                Enabled = screenshotsSettings.Enabled,
                Blur = appSettingsSnapshot.GetScreenshotsBlur(),
                KeepDays = screenshotsSettings.KeepDays,
                Dir = screenshotsSettings.Dir
            };
        }

        [HttpPost]
        [Route("")]
        public async Task SaveScreenshotsSettings(
            bool screenshotsEnabled,
            string path,
            bool isPathDefault,
            int? daysLimitValue, bool blurSelected)
        {
            // A caller authorized for ModifyNotAllowed gets an early return: nothing is saved and
            // no error is raised.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None)) { return; }

            await _authorizer.AssertAuthorizationAsync(Operation.EditScreenshotsSettings, CancellationToken.None);

            if (_appSettingsSnapshot.AuthenticationType() == "OpenIdConnect")
            {
                // With multitenancy enabled the updater comes from GetUpdaterAsync, otherwise from
                // the global scope. Only blurSelected is written, and the other arguments are
                // ignored.
                using var dynamicAppSettingsUpdater = _multitenancySettings.Enabled
                    ? await _globalAppSettings.GetUpdaterAsync(CancellationToken.None)
                    : await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);

                dynamicAppSettingsUpdater.SetScreenshotsBlur(blurSelected);

                // CommitAsync persists the change, and the using declaration disposes the updater
                // when the branch ends.
                await dynamicAppSettingsUpdater.CommitAsync(CancellationToken.None);
            }
            else if (screenshotsEnabled)
            {
                using var dynamicAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                // The path is stored as null whenever isPathDefault is true, whatever path was
                // sent; the third constructor argument is always null here.
                dynamicAppSettingsUpdater.SetScreenshotsSettings(new ScreenshotsSettings(screenshotsEnabled,
                    isPathDefault ? null : path, null, daysLimitValue));
                dynamicAppSettingsUpdater.SetScreenshotsBlur(blurSelected);
                await dynamicAppSettingsUpdater.CommitAsync(CancellationToken.None);
            }
            else
            {
                using var dynamicAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                // When screenshots are disabled only SetScreenshotsEnabled is called, and the
                // path, days and blur arguments are not used.
                dynamicAppSettingsUpdater.SetScreenshotsEnabled(screenshotsEnabled);

                await dynamicAppSettingsUpdater.CommitAsync(CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// Response shape for the GET action; Dir and KeepDays stay null for OpenIdConnect setups.
    /// </summary>
    public class ScreenshotsSettingsViewModel
    {
        public bool Enabled { get; set; }
        public string Dir { get; set; }
        public int? KeepDays { get; set; }
        public bool Blur { get; set; }
    }
}
