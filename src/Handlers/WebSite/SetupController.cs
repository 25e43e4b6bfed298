/*
 * Serves the setup endpoints under ui-api/setup, which read, check and write the deployment
 * settings that tracker clients receive. Get returns the deployment content stored in the global
 * settings. CheckUser checks a client account in one of two ways: against the server's own user
 * database when authentication is ManicTime, otherwise against a Windows domain. Post builds a
 * fresh DeploymentFileDto from form fields, saves it into the global settings and returns it as a
 * downloadable JSON file. When the caller does not ask to update the password, CheckUser and Post
 * both reuse the password already stored in the deployment content.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Setup;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

[Route("ui-api/setup")]
public class SetupController : Controller {
    private readonly IAuthorizer _authorizer;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;

    public SetupController(IAuthorizer authorizer, GlobalAppSettings globalAppSettings, IUserDatabase userDatabase) {
        _authorizer = authorizer;
        _userDatabase = userDatabase;
        _globalAppSettings = globalAppSettings;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public async Task<object> Get(CancellationToken cancellationToken) {
        await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

        // Reads from a settings snapshot, so the result reflects the settings at the moment of
        // this call.
        var deploymentFile = GlobalAppSettingsExtensions.GetDeploymentContent(_globalAppSettings.GetSnapshot());
        deploymentFile.ThrowWhenNull(true);

        return deploymentFile;
    }

    [Authorize]
    [HttpGet]
    [Route("checkUser")]
    public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken) {
        // Callers authorized for ModifyNotAllowed get Success at once, before the CreateSetup
        // assertion or any credential check.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken)) {
            return ClientValidStatus.Success;
        }
        await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

        try {
            // The checks sit inside the try, so any exception further down also ends as Invalid
            // rather than as an error response.
            if (string.IsNullOrEmpty(clientUsername)) {
                return ClientValidStatus.Invalid;
            }

            var sett = _globalAppSettings.GetSnapshot();
            if (GlobalAppSettingsExtensions.AuthenticationType(sett) == AuthenticationTypes.ManicTime) {
                // Lookup uses the lowercased username and skips users marked as deleted.
                var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(UserTypes.ManicTime, clientUsername.ToLower()), cancellationToken);

                if (serverUsers.Length == 0) {
                    return ClientValidStatus.Invalid;
                }

                // An unlocked user is one whose LockSecret is null. If more than one unlocked user
                // matches, SingleOrDefault throws, and the catch turns that into Invalid.
                var foundUser = serverUsers.SingleOrDefault(a => a.LockSecret == null);

                // Users that exist but are all locked give Locked rather than Invalid.
                return foundUser == null ? ClientValidStatus.Locked : ClientValidStatus.Success;
            }

            // if is domain account
            var userArray = clientUsername.Split('\\');
            // Domain accounts must have exactly one backslash. For example, "CORP\ann" gives
            // domain "CORP" and user "ann", while "ann" or "a\b\c" gives Invalid.
            if (userArray.Length != 2) {
                return ClientValidStatus.Invalid;
            }

            // Without a password update, the supplied password is ignored and the password stored
            // in the current deployment content is checked instead.
            if (!updateClientPassword) {
                var deploymentFile = GlobalAppSettingsExtensions.GetDeploymentContent(sett);
                deploymentFile.ThrowWhenNull(false);

                clientPassword = deploymentFile?.Server?.Password;
            }

            using var context = new PrincipalContext(ContextType.Domain, userArray[0]);
            return context.ValidateCredentials(userArray[1], clientPassword) ? ClientValidStatus.Success : ClientValidStatus.Invalid;
        } catch (Exception ex) {
            // Failures are logged and reported to the client only as Invalid.
            ApplicationLog.WriteError(ex);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost]
    [Route("")]
    public async Task<object> Post([FromForm] SetupPostViewModel model) {
        // Every awaited call in Post uses CancellationToken.None, so the request's cancellation
        // does not stop the save.
        await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, CancellationToken.None);

        const string manicTimeFileName = "ManicTimeTrackerSettings.json";
        DeploymentFileDto deploymentFile = new DeploymentFileDto();

        // The data folder is written only for the "custom" option with a non-empty path. Otherwise
        // Paths stays null and is dropped from the JSON output.
        if (model.DataFolderOption == "custom") {
            if (!string.IsNullOrEmpty(model.DataFolder)) {
                deploymentFile.Paths = new ClientSettingsPathsDto() { DataDir = model.DataFolder };
            }
        }

        // The Server section exists only when the trimmed URL is non-empty, so credentials are
        // never saved without a URL.
        if (!string.IsNullOrEmpty(model.ServerUrl?.Trim())) {
            var server = new ClientSettingsServerDto {
                Url = model.ServerUrl.Trim(),
            };

            if (GlobalAppSettingsExtensions.AuthenticationType(_globalAppSettings.GetSnapshot()) == AuthenticationTypes.ManicTime) {
                if (!string.IsNullOrEmpty(model.ClientUsername?.Trim())) {
                    server.Username = model.ClientUsername.Trim();

                    var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(UserTypes.ManicTime, model.ClientUsername.ToLower()), CancellationToken.None);

                    var foundUser = serverUsers.SingleOrDefault(a => a.LockSecret == null);

                    // Token of the single unlocked matching user; it stays null when none is
                    // found, and is then left out of the output.
                    server.AccessToken = foundUser?.Token;
                }
            } else {
                if (!string.IsNullOrEmpty(model.ClientUsername?.Trim())) {
                    server.Username = model.ClientUsername.Trim();
                    if (!string.IsNullOrEmpty(server.Username)) {
                        // The password either comes from the form or is carried over from the
                        // stored deployment content.
                        if (model.UpdateClientPassword) {
                            server.Password = model.ClientPassword;
                        } else {
                            var deploymentFileUpdate = GlobalAppSettingsExtensions.GetDeploymentContent(_globalAppSettings.GetSnapshot());
                            deploymentFileUpdate.ThrowWhenNull(false);

                            server.Password = deploymentFileUpdate?.Server?.Password;
                        }
                    } else {
                        server.Password = null;
                    }
                }
            }

            deploymentFile.Server = server;
        }

        deploymentFile.ThrowWhenNull();
        // Every saved file gets _override set to "forbid".
        deploymentFile!._override = "forbid";

        // Changes reach the global settings only through CommitAsync, and the using block disposes
        // the updater afterwards.
        var globalSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
        using (globalSettingsUpdater) {
            GlobalAppSettingsExtensions.SetDeploymentContent(globalSettingsUpdater, deploymentFile);

            await globalSettingsUpdater.CommitAsync(CancellationToken.None);
        }

        // Makes the browser download the response as a file named ManicTimeTrackerSettings.json.
        Response.Headers.Add("Content-Disposition", $"attachment; filename={manicTimeFileName}");
        Response.ContentType = MediaTypes.ApplicationJson;

        // Indented camelCase JSON with nulls omitted, so sections and credentials that were never
        // set do not appear.
        return Json(
            deploymentFile,
            new JsonSerializerSettings {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
            });
    }
}
