/*
 * Holds the license string, which is copied into the settings only when it is non-empty.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class LicensingSettings
    {
        public string License { get; set; }
    }
}
