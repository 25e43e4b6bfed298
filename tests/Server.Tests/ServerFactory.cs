using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Tests;

/// <summary>
/// The real Program over a temporary data folder; settings and services can be replaced per test.
/// </summary>
public class ServerFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Init lets two factories share one folder, as the restart test needs. Otherwise every factory
    /// gets a new temporary folder.
    /// </summary>
    public string DataFolder { get; init; } = Directory.CreateTempSubdirectory().FullName;
    public Dictionary<string, string> Settings { get; } = new();
    public Action<IServiceCollection> TestServices { get; set; }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Database:Path", Path.Combine(DataFolder, "server.db"));
        // ConfigureWebHost runs when the host is built, so Settings and TestServices must be set
        // before the first CreateClient or Services.
        foreach (var setting in Settings)
            builder.UseSetting(setting.Key, setting.Value);
        builder.ConfigureTestServices(services => TestServices?.Invoke(services));
    }

    /// <summary>
    /// Roles are always sent, possibly empty. The tenant header is sent only when a tenant is
    /// given.
    /// </summary>
    public HttpClient SignedIn(string user, string roles = "", string tenant = null)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-User", user);
        client.DefaultRequestHeaders.Add("X-Roles", roles);
        if (tenant != null)
            client.DefaultRequestHeaders.Add("X-Tenant", tenant);
        return client;
    }
}
