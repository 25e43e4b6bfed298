/*
 * Holds the nullable screenshot flag that is passed unchanged into the user settings.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class ScreenshotsSettingses
    {
        public bool? EnableScreenshots { get; set; }
    }
}
