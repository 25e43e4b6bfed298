namespace Oblatix.ManicTime.Shared.AppSettings
{
    /// <summary>
    /// Where settings are stored: "Global", "Tenant" with the tenant id, or "User" with the user id.
    /// </summary>
    public record SettingsScope(string Type, string Id = "")
    {
        public static readonly SettingsScope Global = new("Global");
    }
}
