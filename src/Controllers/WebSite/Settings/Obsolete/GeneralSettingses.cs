/*
 * Holds nullable general flags; AllowEdit is passed unchanged into the converted user settings.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class GeneralSettingses
    {
        public bool? AllowEdit { get; set; }

        public bool? AllowExit { get; set; }

    }
}
