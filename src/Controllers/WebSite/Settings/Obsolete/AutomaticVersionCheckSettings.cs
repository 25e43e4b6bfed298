/*
 * Holds the nullable flag that JsonDeploymentFile copies into the upgrade check setting.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class AutomaticVersionCheckSettings
    {
        public bool? Enabled { get; set; }
    }
}
