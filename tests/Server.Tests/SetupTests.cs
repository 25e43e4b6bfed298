using System.Net;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class SetupTests
{
    private static FormUrlEncodedContent Form(params string[] pairs) =>
        new(pairs.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1])));

    private static ServerFactory Windows()
    {
        var factory = new ServerFactory();
        factory.Settings["Settings:authentication.type"] = "Windows";
        return factory;
    }

    [Fact]
    public async Task Setup_BuildsStoresAndAnswersTheDeploymentFile()
    {
        using var factory = new ServerFactory();
        var client = factory.SignedIn("admin", "CreateSetup");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/ui-api/setup")).StatusCode);
        await factory.Services.GetRequiredService<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "bob@x.org", "bob@x.org", "Bob", token: "tok"), default);

        var response = await client.PostAsync("/ui-api/setup", Form("serverUrl", " http://srv ", "dataFolderOption", "custom", "dataFolder", "/d", "clientUsername", "Bob@x.org"));
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", response.Content.Headers.ContentDisposition?.ToString() ?? response.Headers.GetValues("Content-Disposition").Single());
        var expected = JObject.Parse("""{"_override":"forbid","server":{"url":"http://srv","username":"Bob@x.org","accessToken":"tok"},"paths":{"dataDir":"/d"}}""");
        Assert.Equal(expected, JObject.Parse(await response.Content.ReadAsStringAsync()), JToken.EqualityComparer);
        var stored = JObject.Parse(await client.GetStringAsync("/ui-api/setup"));
        Assert.Equal("tok", (string)stored["server"]["accessToken"]);
    }

    [Fact]
    public async Task Setup_CheckUser_UnderOwnAuthentication()
    {
        using var factory = new ServerFactory();
        var client = factory.SignedIn("admin", "CreateSetup");
        var users = factory.Services.GetRequiredService<IUserDatabase>();
        await users.SaveAsync(ServerUser.CreateNew("ManicTime", "bob@x.org", "bob@x.org", "Bob"), default);
        await users.SaveAsync(ServerUser.CreateNew("ManicTime", "eve@x.org", "eve@x.org", "Eve", lockSecret: "locked"), default);

        Task<string> Check(HttpClient c, string name) => c.GetStringAsync($"/ui-api/setup/checkUser?clientUsername={name}");
        Assert.Equal("0", await Check(client, "BOB@x.org"));
        Assert.Equal("2", await Check(client, "eve@x.org"));
        Assert.Equal("1", await Check(client, "nobody@x.org"));
        Assert.Equal("1", await Check(client, ""));
        Assert.Equal("0", await Check(factory.SignedIn("viewer", "ModifyNotAllowed"), "nobody@x.org"));
        Assert.Equal(HttpStatusCode.Forbidden, (await factory.SignedIn("joe").GetAsync("/ui-api/setup/checkUser?clientUsername=bob@x.org")).StatusCode);
    }

    [Fact]
    public async Task Setup_UnderWindowsAuthentication_KeepsOrReplacesTheClientPassword()
    {
        using var factory = Windows();
        var client = factory.SignedIn("admin", "CreateSetup");
        await client.PostAsync("/ui-api/setup", Form("serverUrl", "http://srv", "clientUsername", @"CORP\ann", "clientPassword", "Ann-Pass1", "updateClientPassword", "true"));
        var response = await client.PostAsync("/ui-api/setup", Form("serverUrl", "http://srv", "clientUsername", @"CORP\ann", "clientPassword", "ignored"));
        Assert.Equal("Ann-Pass1", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["server"]["password"]);

        Assert.Equal("0", await client.GetStringAsync(@"/ui-api/setup/checkUser?clientUsername=CORP\ann"));
        Assert.Equal("1", await client.GetStringAsync(@"/ui-api/setup/checkUser?clientUsername=CORP\ann&clientPassword=wrong&updateClientPassword=true"));
        Assert.Equal("1", await client.GetStringAsync(@"/ui-api/setup/checkUser?clientUsername=ann&clientPassword=Ann-Pass1&updateClientPassword=true"));
    }

    private static readonly string[] LegacyForm =
    {
        "licenseType", "license", "licenseName", "Ann", "licenseKey", "KEY", "serverUrl", "http://srv", "publishTagTimeline", "true",
        "publishDocumentsTimeline", "true", "loadTagsFromServerOption", "allowOnly", "publishInterval", "30", "password", "db1", "updatePassword", "true",
        "trackingScheduleEnabled", "true", "trackingScheduleWeekdays", "1", "trackingScheduleWeekdays", "5", "trackingScheduleFrom", "8:00",
        "trackingScheduleTo", "17:30", "applicationTracking", "except", "applicationsList", " a.exe \r\n\r\nb.exe", "webSiteTracking", "all",
        "logOnAs", "custom", "clientUsername", @"CORP\ann", "clientPassword", "Ann-Pass1", "updateClientPassword", "true", "dataFolderOption", "custom", "dataFolder", "/d"
    };

    [Fact]
    public async Task SetupObsolete_BuildsTheLegacyFile_AndShowsItAsClientSettings()
    {
        using var factory = Windows();
        var client = factory.SignedIn("admin", "CreateSetup");
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("/ui-api/setup-obsolete")).StatusCode);

        var response = await client.PostAsync("/ui-api/setup-obsolete", Form(LegacyForm));
        Assert.Equal("application/xml", response.Content.Headers.ContentType.MediaType);
        var xml = XDocument.Parse(await response.Content.ReadAsStringAsync()).Root;
        Assert.Equal("Ann\nKEY", xml.Element("License").Element("Value").Value);
        Assert.Equal("/d", xml.Element("DataDirectory").Element("Path").Value);
        Assert.Equal("30", xml.Element("TimelinePublisher").Element("PublishInterval").Value);
        var server = xml.Element("Servers").Element("ManicTimeSettingsServer");
        Assert.Equal(("allowOnly", "Ann-Pass1"), (server.Element("Tags").Value, server.Element("Password").Value));
        Assert.Equal(new[] { "server", "" }, server.Descendants("ManicTimeSettingsServerPublishedTimeline").Select(t => (string)t.Element("TimelineHome") ?? ""));

        var settings = JObject.Parse(await client.GetStringAsync("/ui-api/setup-obsolete"));
        var expected = JObject.Parse("""
            {"weekdays":[1,5],"from":"08:00","to":"17:30"}
            """);
        Assert.Equal(expected, settings["userSettings"]["trackingSchedule"], JToken.EqualityComparer);
        Assert.Equal(new JArray("a.exe", "b.exe"), settings["userSettings"]["trackingLists"]["processBlacklist"], JToken.EqualityComparer);
        Assert.Equal("db1", (string)settings["password"]["value"]);
    }

    [Fact]
    public async Task SetupObsolete_KeepsPreviousPasswords_UnlessAskedToReplaceThem()
    {
        using var factory = Windows();
        var client = factory.SignedIn("admin", "CreateSetup");
        await client.PostAsync("/ui-api/setup-obsolete", Form(LegacyForm));
        var form = LegacyForm.ToArray();
        form[Array.IndexOf(form, "db1")] = "db2";
        form[Array.IndexOf(form, "updatePassword") + 1] = "false";
        form[Array.IndexOf(form, "updateClientPassword") + 1] = "false";
        form[Array.IndexOf(form, "Ann-Pass1")] = "new";
        await client.PostAsync("/ui-api/setup-obsolete", Form(form));

        var settings = JObject.Parse(await client.GetStringAsync("/ui-api/setup-obsolete"));
        Assert.Equal(("db1", "Ann-Pass1"), ((string)settings["password"]["value"], (string)settings["servers"][0]["password"]));
        Assert.Equal("true", await client.GetStringAsync(@"/ui-api/setup-obsolete/checkUser?clientUsername=CORP\ann"));
        Assert.Equal("false", await client.GetStringAsync(@"/ui-api/setup-obsolete/checkUser?clientUsername=CORP\ann&clientPassword=new&updateClientPassword=true"));
        Assert.Equal(HttpStatusCode.Forbidden,
            (await factory.SignedIn("joe").GetAsync(@"/ui-api/setup-obsolete/checkUser?clientUsername=CORP\ann&clientPassword=Ann-Pass1&updateClientPassword=true")).StatusCode);

        form[Array.IndexOf(form, "updatePassword") + 1] = "true";
        await factory.SignedIn("viewer", "CreateSetup,ModifyNotAllowed").PostAsync("/ui-api/setup-obsolete", Form(form));
        Assert.Equal("db1", (string)JObject.Parse(await client.GetStringAsync("/ui-api/setup-obsolete"))["password"]["value"]);
    }

    [Fact]
    public void LegacyServer_MapsTagsBothWays_AndStoresTheDefaultIntervalAsNull()
    {
        Assert.Equal(new[] { "none", "warn", "strict", null }, new[] { "Display", "highlight", "allowOnly", "other" }.Select(SettingsServer.ApprovedTagTypeMapper));
        Assert.Equal(new[] { "display", "highlight", "allowOnly", null },
            new[] { "NONE", "warn", "strict", null }.Select(t => SettingsServer.CreateManicTimeSettingsServerFromJsonServer(new SettingsServer { ApproveTagsType = t }).Tags));

        var server = new ManicTimeSettingsServer { Url = "http://srv", Tags = "display", PublishedTimelines = new[] { new ManicTimeSettingsServerPublishedTimeline { TimelineType = "ManicTime/Tags" } } };
        Assert.Null(SettingsServer.CreateServerDtoFromLegacy(server, 60).SyncInterval);
        var legacy = SettingsServer.CreateServerDtoFromLegacy(server, 30);
        Assert.Equal((30, "none", null), (legacy.SyncInterval, legacy.ApproveTagsType, legacy.Timelines[0].Home));
    }
}
