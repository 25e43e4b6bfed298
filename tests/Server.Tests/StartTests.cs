/*
 * Tests the server host's start-up behaviour and the crypto helpers it uses. Tests that need
 * configuration set the factory's Settings or TestServices first, then create a client so the host
 * starts with them. The crypto tests call the static helpers directly. Two private fakes support
 * them: a channel that records telemetry, and an assembly that serves a licence resource from
 * bytes.
 */
using System.Collections;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Tests;

public class StartTests
{
    [Fact]
    public async Task Root_IsApiHomeForApiClients_AndPassesOnForBrowsers()
    {
        using var factory = new ServerFactory();
        var client = factory.CreateClient();

        // A JSON Accept header makes the root answer with the API home document, which must link
        // to /api.
        var api = new HttpRequestMessage(HttpMethod.Get, "/");
        api.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        var apiHome = await client.SendAsync(api);
        Assert.Contains("\"/api\"", await apiHome.Content.ReadAsStringAsync());

        var browser = new HttpRequestMessage(HttpMethod.Get, "/");
        // A browser-style Accept string puts HTML first, so the root does not serve the API home
        // and the test host answers 404.
        browser.Headers.Accept.ParseAdd("text/html,application/xhtml+xml,*/*;q=0.8");
        Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(browser)).StatusCode);
    }

    [Fact]
    public void Sampling_KeepsExcludedTypesCategoriesAndSeverities()
    {
        var channel = new CapturingChannel();
        // The capturing channel replaces the registered one, so whatever the telemetry client
        // sends after sampling lands in Items.
        using var factory = new ServerFactory { TestServices = s => s.AddSingleton<ITelemetryChannel>(channel) };
        // A rate this small is expected to drop every item that no exclusion protects, so a
        // sampled item reaching the channel fails the test.
        factory.Settings["AppInsights:Sampling:Percentage"] = "0.001";
        factory.Settings["AppInsights:Sampling:ExcludedTypes:0"] = "Request";
        factory.Settings["AppInsights:Sampling:ExcludedTypes:1"] = "Dependency";
        // The kept trace below has this category in other case and followed by more text, so the
        // exclusion is expected to match case-insensitively on a prefix.
        factory.Settings["AppInsights:Sampling:ExcludedCategories:0"] = "Oblatix";
        factory.Settings["AppInsights:Sampling:ExcludedMinSeverityLevel"] = "Warning";
        // The client is unused; creating it starts the host with the settings above before
        // Services is read.
        factory.CreateClient();
        var telemetryClient = factory.Services.GetRequiredService<TelemetryClient>();

        var kept = new ITelemetry[]
        {
            new RequestTelemetry(), new DependencyTelemetry(), new TraceTelemetry("w", SeverityLevel.Warning),
            new TraceTelemetry("c") { Properties = { ["CategoryName"] = "oblatix.ManicTime.Server" } }
        };
        var sampled = new ITelemetry[]
        {
            new EventTelemetry("e"), new TraceTelemetry("i", SeverityLevel.Information),
            new TraceTelemetry("c") { Properties = { ["CategoryName"] = "Microsoft.AspNetCore" } }
        };
        // Intersect yields items in channel order and drops repeats, so the assertion also
        // requires the kept items to arrive in the order they were tracked.
        foreach (var item in kept.Concat(sampled))
            telemetryClient.Track(item);

        // The channel also gets the app's own telemetry; only the items sent here are compared.
        Assert.Equal(kept, channel.Items.Intersect(kept.Concat(sampled)));
    }

    [Fact]
    public void TripleDes_UsesConfiguredKey()
    {
        using var factory = new ServerFactory();
        factory.CreateClient();

        var encrypted = TripleDesCipher.Encrypt("secret");
        using var tripleDes = TripleDES.Create();
        // A separate decryptor built from the literal key and IV shows the cipher emits Base64 of
        // UTF-8 bytes encrypted with exactly that key and IV.
        var decryptor = tripleDes.CreateDecryptor(Convert.FromBase64String("Fyr2/9OR3nSwyH6+BVstLR7xIEARoh7B"), Convert.FromBase64String("3QbwoRVCw1A="));
        var bytes = Convert.FromBase64String(encrypted);
        Assert.Equal("secret", System.Text.Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length)));
        Assert.Equal("secret", TripleDesCipher.Decrypt(encrypted));
    }

    [Fact]
    public void Rsa_VerifiesSignedData_AndRefusesTamperedSignature()
    {
        using var rsa = CryptoUtilities.CreateRsaProvider();
        var data = "name"u8.ToArray();
        var signature = CryptoUtilities.SignData(rsa, data);
        Assert.True(CryptoUtilities.VerifyData(rsa, data, signature));
        // Flipping one bit of the signature must be enough for verification to fail.
        signature[0] ^= 1;
        Assert.False(CryptoUtilities.VerifyData(rsa, data, signature));
    }

    [Fact]
    public void SymmetricHelpers_RoundTrip()
    {
        using var rsa = CryptoUtilities.CreateRsaProvider();
        using var aes = Aes.Create();
        using var unwrapped = Aes.Create();
        // The AES key and IV are wrapped with the RSA key and unwrapped into a second instance,
        // which must end up with the same bytes.
        CryptoUtilities.UnwrapSymmetricKey(rsa, unwrapped, CryptoUtilities.WrapSymmetricKey(rsa, aes));
        Assert.Equal(aes.Key, unwrapped.Key);
        Assert.Equal(aes.IV, unwrapped.IV);

        // Values come back as strings: the integer 5 is read as "5".
        var dictionary = CryptoUtilities.DecryptDictionary(aes, CryptoUtilities.EncryptDictionary(aes, new Hashtable { ["Seats"] = 5 }));
        Assert.Equal("5", dictionary["Seats"]);
        Assert.Equal("text", CryptoUtilities.DecryptString(aes, CryptoUtilities.EncryptString(aes, "text")));
    }

    [Fact]
    public void ReadEmbeddedResourceEntry_ReturnsTheTypesLicense()
    {
        var stream = new MemoryStream();
        // The resource is a serialized array of the assembly name and a table keyed by type and
        // assembly name. The string entry's key starts with a space, so the lookup must trim keys
        // and skip the Int32 entry.
        new BinaryFormatter().Serialize(stream, new object[] { "Lib", new Hashtable { ["System.Int32, Lib"] = "other", [" System.String, Lib"] = "key" } });
        Assert.Equal("key", CryptoUtilities.ReadEmbeddedResourceEntry(new ResourceAssembly(stream.ToArray()), typeof(string)));
    }

    /// <summary>
    /// Acts as an assembly named Lib whose only resource is Lib.licenses, backed by the given
    /// bytes; other names yield null.
    /// </summary>
    private class ResourceAssembly(byte[] licenses) : System.Reflection.Assembly
    {
        public override System.Reflection.AssemblyName GetName() => new("Lib");
        public override Stream GetManifestResourceStream(string name) => name == "Lib.licenses" ? new MemoryStream(licenses) : null;
    }

    /// <summary>
    /// Records each item sent, in order, and sends nothing on; Flush and Dispose do nothing.
    /// </summary>
    private class CapturingChannel : ITelemetryChannel
    {
        public List<ITelemetry> Items { get; } = new();
        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Items.Add(item);
        public void Flush() { }
        public void Dispose() { }
    }
}
