using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Controllers.WebSite.Settings;

/// <summary>
/// Checks licence keys. A key is Base32 text of the seat count and the free-upgrade date (days
/// since 2000-01-01), two bytes each, followed by the RSA signature over the holder's name and
/// those four bytes.
/// </summary>
internal class LicenseProvider
{
    // Public half of the signing key; the private half is not part of this server.
    private const string Modulus = "vo2ZPrl4XpxRogExnt6dA56asmicOq/XKo9UXlBm3uhTdQ6Tt0w9C+wy+ufRM3PcRuOX9XhStQI2KTFXRUp6VQ==";
    private const string Exponent = "AQAB";
    private const int FieldsLength = 4;
    private const int SignatureLength = 64;

    /// <summary>
    /// Anything that does not verify, a malformed key included, gives a policy that is not
    /// enabled.
    /// </summary>
    public CacheEntryPolicy TryToActivate(string licenseName, string licenseKey)
    {
        try
        {
            byte[] data = CryptoUtilities.DecodeText(licenseKey, TextEncoding.Base32Custom);
            if (data.Length != FieldsLength + SignatureLength)
                return new CacheEntryPolicy(null, null);

            byte[] fields = data.Take(FieldsLength).ToArray();
            using var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = Convert.FromBase64String(Exponent) });
            if (!CryptoUtilities.VerifyData(rsa, Encoding.UTF8.GetBytes(licenseName).Concat(fields).ToArray(), data.Skip(FieldsLength).ToArray()))
                return new CacheEntryPolicy(null, null);

            var license = new ProductLicense(licenseKey, BitConverter.ToUInt16(fields, 0), licenseName);
            return new CacheEntryPolicy(license, new DateTime(2000, 1, 1).AddDays(BitConverter.ToUInt16(fields, 2)));
        }
        catch (Exception ex)
        {
            CryptoUtilities.LogTraceMessage(TextDefaults.Footer, ex.Message);
            return new CacheEntryPolicy(null, null);
        }
    }
}

/// <summary>
/// The outcome of an activation: enabled only with a licence.
/// </summary>
internal class CacheEntryPolicy
{
    public CacheEntryPolicy(ProductLicense license, DateTime? expiresAt)
    {
        IsEnabled = license != null;
        ExpiresAt = expiresAt;
        MaxCount = license?.SeatCount;
    }

    public bool IsEnabled { get; }
    public DateTime? ExpiresAt { get; }
    public int? MaxCount { get; }
}
