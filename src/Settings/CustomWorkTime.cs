namespace Oblatix.ManicTime.Server.Settings
{
    /// <summary>
    /// A user's own work time, kept in the settings store.
    /// </summary>
    public class CustomWorkTime
    {
        public int UserId { get; set; }
    }
}
