/*
 * Fixed license built from a key, seat count and holder name, which it exposes read-only through
 * System.ComponentModel.License. Dispose has nothing to release.
 */
using System.ComponentModel;

internal class ProductLicense : License
{
    private readonly string _licenseKey;
    private readonly int _seatCount;
    private readonly string _holderName;

    public ProductLicense(string licenseKey, int seatCount, string holderName)
    {
        _licenseKey = licenseKey;
        _seatCount = seatCount;
        _holderName = holderName;
    }

    public override string LicenseKey
    {
        get { return _licenseKey; }
    }

    public string HolderName
    {
        get { return _holderName; }
    }

    public int SeatCount
    {
        get { return _seatCount; }
    }

    public override void Dispose()
    {
    }
}
