/*
 * Tracking group of the JSON file. Its lists, flags and inactivity value pass straight into
 * UserSettingsDto, while Schedule is first converted to the legacy schedule form.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings.Obsolete
{
    public class TrackingSettings
    {
        public TrackingListsDto TrackingLists { get; set; }

        public TrackingScheduleDto Schedule { get; set; }

        public bool? AllowOffTheRecord { get; set; }

        public bool? TrackPrivateBrowsing { get; set; }

        public int? AwayWhenInactiveFor { get; set; }
    }
}
