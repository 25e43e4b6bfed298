namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common
{
    public class TrackingListsDto
    {
        public bool? IncludeChildProcesses { get; set; }
        public string[] ProcessWhitelist { get; set; }
        public string[] ProcessBlacklist { get; set; }
        public string[] WebsiteWhitelist { get; set; }
        public string[] WebsiteBlacklist { get; set; }
    }

    public class TrackingScheduleDto
    {
        public Day[] Days { get; set; }
    }

    /// <summary>
    /// A weekday (0 is Sunday) with the periods tracked on it.
    /// </summary>
    public record Day(int DayOfWeek, TrackingEnabledDto[] TrackingEnabled);

    /// <summary>
    /// A tracked period, times as "hh:mm".
    /// </summary>
    public record TrackingEnabledDto(string From, string To);
}
