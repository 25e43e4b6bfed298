namespace Oblatix.ManicTime.Shared.Screenshots.Settings
{
    /// <summary>
    /// A null Dir means the default folder.
    /// </summary>
    public record ScreenshotsSettings(bool Enabled, string Dir, string ThumbnailsDir, int? KeepDays);
}
