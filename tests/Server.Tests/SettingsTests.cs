using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Server.Tests;

public class SettingsTests
{
    /// <summary>
    /// The license endpoints answer 204 when there is nothing to show; this helper turns that into
    /// null.
    /// </summary>
    private static async Task<JObject> GetJson(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        return response.StatusCode == HttpStatusCode.NoContent ? null : JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The response is not checked; the tests look for the effect with a later GET.
    /// </summary>
    private static Task PostLicense(HttpClient client, string type, string name = null, string key = null) =>
        client.PostAsJsonAsync("/ui-api/license", new { licenseType = type, licenseName = name, licenseKey = key });

    [Fact]
    public async Task License_IsStoredAndChecked()
    {
        using var factory = new ServerFactory();
        var admin = factory.SignedIn("ann", "EditSettings");
        Assert.Null(await GetJson(admin, "/ui-api/license"));

        // Spaces around the name and key are trimmed when stored, as the next assertions show.
        await PostLicense(admin, "license", " Ann ", "ABCDE-FGHJK ");
        var license = await GetJson(admin, "/ui-api/license");
        Assert.Equal("Ann", (string)license["licenseName"]);
        Assert.Equal("ABCDE-FGHJK", (string)license["licenseKey"]);
        Assert.Null((int?)license["quantity"]);
        var check = await GetJson(admin, "/ui-api/license/check?licenseName=Ann&licenseKey=ABCDE-FGHJK");
        // A stored key that does not decode as a valid licence fails the check with
        // InvalidLicenseKey.
        Assert.Equal(LicenseCheckResult.InvalidLicenseKey.ErrorMessage, (string)check["errorMessage"]);

        await PostLicense(admin, "trial");
        Assert.Equal("trial", (string)(await GetJson(admin, "/ui-api/license"))["licenseType"]);
        // A blank key clears the stored licence, so the GET then answers with no content.
        await PostLicense(admin, "license", "Ann", " ");
        Assert.Null(await GetJson(admin, "/ui-api/license"));
    }

    [Fact]
    public async Task License_WithoutEditSettings_ShowsAndChangesNothing()
    {
        using var factory = new ServerFactory();
        // Administrator is enough to set the licence. Bob's role is not: his GET shows nothing,
        // his check gives no error text, and his POST leaves "trial" in place.
        await PostLicense(factory.SignedIn("ann", "Administrator"), "trial");
        var user = factory.SignedIn("bob", "ModifyNotAllowed");

        Assert.Null(await GetJson(user, "/ui-api/license"));
        Assert.Null((string)(await GetJson(user, "/ui-api/license/check?licenseName=a&licenseKey=b"))["errorMessage"]);
        await PostLicense(user, "license", "Bob", "KEY");
        Assert.Equal("trial", (string)(await GetJson(factory.SignedIn("ann", "Administrator"), "/ui-api/license"))["licenseType"]);
    }

    [Fact]
    public void License_RefusesMalformedAndForgedKeys()
    {
        var provider = new LicenseProvider();
        Assert.False(provider.TryToActivate("Ann", "not a key").IsEnabled);
        Assert.False(provider.TryToActivate("Ann", null).IsEnabled);

        // Well formed, but signed with a key other than the licence issuer's.
        using var forger = CryptoUtilities.CreateRsaProvider();
        // The signed data is the name's bytes followed by these fields, and the key is the fields
        // followed by the signature.
        byte[] fields = { 50, 0, 0, 40 };
        var signature = CryptoUtilities.SignData(forger, "Ann"u8.ToArray().Concat(fields).ToArray());
        var key = CryptoUtilities.EncodeBytes(fields.Concat(signature).ToArray(), TextEncoding.Base32Custom).Replace("&", "");
        // The key round-trips through the encoding, so the refusal below can only come from the
        // signature.
        Assert.Equal(fields.Concat(signature), CryptoUtilities.DecodeText(key, TextEncoding.Base32Custom));
        Assert.False(provider.TryToActivate("Ann", key).IsEnabled);
    }

    [Fact]
    public async Task Screenshots_AreSavedAndShown()
    {
        using var factory = new ServerFactory();
        var admin = factory.SignedIn("ann", "Administrator");
        var form = new Dictionary<string, string> { ["screenshotsEnabled"] = "true", ["path"] = "/shots", ["isPathDefault"] = "false", ["daysLimitValue"] = "7", ["blurSelected"] = "true" };
        await admin.PostAsync("/ui-api/screenshotsSettings", new FormUrlEncodedContent(form));
        // A form that carries only screenshotsEnabled leaves the stored path, day limit and blur
        // as they were.
        await admin.PostAsync("/ui-api/screenshotsSettings", new FormUrlEncodedContent(new Dictionary<string, string> { ["screenshotsEnabled"] = "false" }));

        var settings = await GetJson(admin, "/ui-api/screenshotsSettings");
        Assert.Equal(new JObject { ["enabled"] = false, ["dir"] = "/shots", ["keepDays"] = 7, ["blur"] = true }, settings, JToken.EqualityComparer);

        form["isPathDefault"] = "true";
        // ModifyNotAllowed blocks the change even next to Administrator, so enabled stays false.
        await factory.SignedIn("bob", "ModifyNotAllowed,Administrator").PostAsync("/ui-api/screenshotsSettings", new FormUrlEncodedContent(form));
        Assert.False((bool)(await GetJson(admin, "/ui-api/screenshotsSettings"))["enabled"]);
        await admin.PostAsync("/ui-api/screenshotsSettings", new FormUrlEncodedContent(form));
        // With isPathDefault true, no custom folder is stored.
        Assert.Null((string)(await GetJson(admin, "/ui-api/screenshotsSettings"))["dir"]);
    }

    [Fact]
    public async Task Screenshots_RefuseUsersWithoutTheOperation()
    {
        using var factory = new ServerFactory();
        // No X-User header gives 401. EditSettings alone is not enough for screenshots and gives
        // 403 for both GET and POST.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/ui-api/screenshotsSettings")).StatusCode);
        var user = factory.SignedIn("bob", "EditSettings");
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/ui-api/screenshotsSettings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/ui-api/screenshotsSettings", null)).StatusCode);
    }

    [Fact]
    public async Task Screenshots_UnderOpenIdConnect_StoreOnlyBlur_InTheTenantsScope()
    {
        // Under OpenIdConnect with multitenancy, only blur is stored, and only in the signed-in
        // tenant's scope. Tenant t2 still reads the default blur of false.
        using var factory = new ServerFactory();
        factory.Settings["Settings:authentication.type"] = "OpenIdConnect";
        factory.Settings["Settings:multitenancy.enabled"] = "true";
        var tenant = factory.SignedIn("ann", "EditScreenshotsSettings", "t1");
        var form = new Dictionary<string, string> { ["screenshotsEnabled"] = "true", ["path"] = "/shots", ["blurSelected"] = "true" };
        await tenant.PostAsync("/ui-api/screenshotsSettings", new FormUrlEncodedContent(form));

        Assert.Equal(new JObject { ["enabled"] = false, ["dir"] = null, ["keepDays"] = null, ["blur"] = true },
            await GetJson(tenant, "/ui-api/screenshotsSettings"), JToken.EqualityComparer);
        Assert.False((bool)(await GetJson(factory.SignedIn("bob", "EditScreenshotsSettings", "t2"), "/ui-api/screenshotsSettings"))["blur"]);
    }

    [Fact]
    public async Task Settings_ReadTenantOverGlobalOverConfiguration_AndDiscardUncommitted()
    {
        // The lookup order is tenant, then global, then configuration. A snapshot without scopes
        // reads only the global value.
        using var factory = new ServerFactory();
        factory.Settings["Settings:email.hostName"] = "configured";
        factory.CreateClient();
        var settings = factory.Services.GetRequiredService<GlobalAppSettings>();
        var scopes = new[] { new SettingsScope("Tenant", "t1"), SettingsScope.Global };
        Assert.Equal("configured", settings.GetSnapshot(scopes).GetEmailHostName());

        using (var global = await settings.GetUpdaterForGlobalScopeAsync())
        {
            global.Set("email.hostName", "global");
            await global.CommitAsync();
        }
        Assert.Equal("global", settings.GetSnapshot(scopes).GetEmailHostName());
        using (var tenant = await settings.GetUpdaterAsync(scopes, CancellationToken.None))
        {
            tenant.Set("email.hostName", "tenant");
            await tenant.CommitAsync();
            // This value is set after the last commit, so it is lost when the updater is disposed.
            tenant.Set("email.hostName", "uncommitted");
        }
        Assert.Equal("tenant", settings.GetSnapshot(scopes).GetEmailHostName());
        Assert.Equal("global", settings.GetSnapshot().GetEmailHostName());
    }

    [Fact]
    public async Task EmailSettings_ReflectStoredSettings()
    {
        using var factory = new ServerFactory();
        factory.CreateClient();
        var settings = factory.Services.GetRequiredService<GlobalAppSettings>();
        // Mailing stays off until a host name is stored.
        Assert.False(new EmailSettings(settings.GetSnapshot()).MailingEnabled);

        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.Set("email.hostName", "smtp.local");
            updater.Set("email.port", 587);
            updater.Set("email.username", "mailer");
            await updater.CommitAsync();
            // A host name turns mailing on. Authentication stays off without a password.
            var withoutPassword = new EmailSettings(updater);
            Assert.True(withoutPassword.MailingEnabled);
            Assert.False(withoutPassword.AuthEnabled);
            updater.Set("email.password", "secret");
            await updater.CommitAsync();
        }
        var email = new EmailSettings(settings.GetSnapshot());
        // The stored password is never read back. A fixed nine-character mask comes back instead,
        // so not even the length of "secret" shows.
        Assert.Equal((587, true, "xxxxxxxxx"), (email.Port, email.AuthEnabled, email.Password));
    }

    [Fact]
    public async Task SavedSettings_SurviveARestart()
    {
        // The first factory is disposed before the second starts over the same server.db, so the
        // licence must come from the file.
        var folder = Directory.CreateTempSubdirectory().FullName;
        using (var first = new ServerFactory { DataFolder = folder })
            await PostLicense(first.SignedIn("ann", "Administrator"), "trial");
        using var second = new ServerFactory { DataFolder = folder };
        Assert.Equal("trial", (string)(await GetJson(second.SignedIn("ann", "Administrator"), "/ui-api/license"))["licenseType"]);
    }
}
