/*
 * Backs the settings page's license endpoints. Get reads the stored license text from the global
 * client settings and reports its type, name and key, plus the upgrade expiry and quantity when
 * the key checks out. Check validates a name and key through the license provider, and Post writes
 * a new license string back. The stored value is "trial", an empty string, or a name and key
 * joined by a newline, and Get relies on Post having written that shape. Every action requires the
 * EditSettings operation through the authorizer.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly LicenseProvider _infralutionLicenseProvider;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IAuthorizer _authorizer;

        public LicenseController(IServiceProvider serviceProvider, GlobalAppSettings globalAppSettings, IAuthorizer authorizer)
        {
            // GetService returns null when no LicenseProvider is registered, unlike the
            // dependencies injected directly into the constructor.
            _infralutionLicenseProvider = serviceProvider.GetService<LicenseProvider>();
            _globalAppSettings = globalAppSettings;
            _authorizer = authorizer;
        }

        [Authorize]
        [HttpGet]
        public async Task<LicenseViewModel> Get(CancellationToken cancellationToken)
        {
            if (!await _authorizer.IsAuthorizedAsync(Operation.EditSettings, cancellationToken))
                return null;

            var clientSettings = _globalAppSettings.GetSnapshot().GetClientSettings().DeserializeGlobal();
            var licensingSettings = clientSettings.Licensing;
            // The literal "trial" is tested before the emptiness check, and a trial returns no
            // name, key or check data.
            if (licensingSettings?.License == "trial")
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial"
                };
            }
            if (string.IsNullOrWhiteSpace(licensingSettings?.License))
            {
                return null;
            }

            var viewModel = new LicenseViewModel();
            viewModel.LicenseType = "license";
            // The text before the first newline is the name and the text after it is the key, so
            // "Team\nK1" gives name "Team" and key "K1".
            viewModel.LicenseName = licensingSettings.License.Split('\n')[0];
            viewModel.LicenseKey = licensingSettings.License.Split('\n')[1];

            // Calling Check directly repeats its authorization test and trims both parts before
            // activation.
            var checkResult = await Check(licensingSettings.License.Split('\n')[0],
                                          licensingSettings.License.Split('\n')[1],
                                          cancellationToken);
            // Expiry and quantity are filled only when the check reported no error message, so a
            // key that fails the check still returns its name and key.
            if (string.IsNullOrEmpty(checkResult.ErrorMessage))
            {
                viewModel.FreeUpgradeExpirationDate = checkResult.FreeUpgradeExpirationDate;
                viewModel.Quantity = checkResult.Quantity;
            }

            return viewModel;
        }

        [Authorize]
        [HttpGet, Route("check")]
        public async Task<LicenseCheckResult> Check(string licenseName, string licenseKey, CancellationToken cancellationToken)
        {
            if (!await _authorizer.IsAuthorizedAsync(Operation.EditSettings, cancellationToken))
                return LicenseCheckResult.Null;

            // The trimming matches how Post stores the parts, and a null name or key stays null.
            CacheEntryPolicy result = _infralutionLicenseProvider.TryToActivate(licenseName?.Trim(), licenseKey?.Trim());
            // ExpiresAt and MaxCount become the upgrade expiry and quantity that Get copies into
            // its view model.
            return result.IsEnabled
                       ? new LicenseCheckResult(null, result.ExpiresAt, result.MaxCount)
                       : LicenseCheckResult.InvalidLicenseKey;
        }

        [Authorize]
        [HttpPost]
        public async Task Post([FromBody] LicensePostViewModel licenseViewModel)
        {
            try
            {
                await _authorizer.AssertAuthorizationAsync(Operation.EditSettings);

                var license = "";
                // Any other type, or a license with a blank name or key, leaves the string empty.
                // That clears the stored license and makes Get return null.
                if (licenseViewModel.LicenseType == "license")
                {
                    if (!string.IsNullOrEmpty(licenseViewModel.LicenseKey?.Trim()) && !string.IsNullOrEmpty(licenseViewModel.LicenseName?.Trim()))
                        license = $"{licenseViewModel.LicenseName.Trim()}\n{licenseViewModel.LicenseKey.Trim()}";
                }
                else if (licenseViewModel.LicenseType == "trial")
                {
                    license = "trial";
                }

                var licenseReq = new ClientSettingsLicensingDto
                {
                    License = license
                };

                using var settingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                var clientSettings = settingsUpdater.GetClientSettings();
                // The record copy keeps the other client settings parts, and Update replaces only
                // the "licensing" entry of the global settings.
                settingsUpdater.SetClientSettings(clientSettings with
                {
                    Global = new DynamicSettings(clientSettings.Global).Update("licensing", licenseReq).Serialize()
                });
                // Nothing is stored until CommitAsync. An exception anywhere in the block,
                // including a failed authorization assertion, is swallowed, so the request ends
                // without an error.
                await settingsUpdater.CommitAsync();
            }
            catch
            {
                // ignored
            }
        }
    }
}
