/*
 * Nullable privacy flags; a null ShowTrayIcon is treated as showing the icon.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class PrivacyAndNotificationsSettings
    {
        public bool? ShowTrayIcon { get; set; }

        public bool? ComingFromAwayNotification { get; set; }
    }
}
