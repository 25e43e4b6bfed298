namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings
{
    /// <summary>
    /// Texts of the licensing trace messages: the message format (error, path) and its title.
    /// </summary>
    public static class TextDefaults
    {
        public const string Header = "Could not delete {1}: {0}";
        public const string Footer = "Licensing";
    }
}
