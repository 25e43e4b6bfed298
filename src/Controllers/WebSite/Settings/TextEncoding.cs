namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
    /// <summary>
    /// How licence bytes are written as text: hexadecimal pairs or the custom Base32 alphabet.
    /// </summary>
    public enum TextEncoding
    {
        Hex,
        Base32Custom
    }
}
