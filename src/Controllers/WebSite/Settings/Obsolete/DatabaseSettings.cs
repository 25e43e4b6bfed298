/*
 * Carries the database password, which JsonDeploymentFile copies only when it is non-empty.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class DatabaseSettings
    {
        public string Password { get; set; }
    }
}
