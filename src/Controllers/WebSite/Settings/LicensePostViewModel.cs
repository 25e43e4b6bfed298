/*
 * Request body for saving a license, where LicenseType selects trial or a name-and-key license.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
    public class LicensePostViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
    }
}
