/*
 * Holds the data directory path, which is used only when the string is non-empty.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class PathsSettings
    {
        public string DataDir { get; set; }
    }
}
