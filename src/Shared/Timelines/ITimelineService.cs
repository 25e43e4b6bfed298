/*
 * Defines the contract for reading timelines and deleting one by key, and the records a timeline
 * is read into.
 */
namespace Oblatix.ManicTime.Shared.Timelines
{
    public interface ITimelineService
    {
        /// <summary>
        /// Null when there is no such timeline.
        /// </summary>
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

        Task DeleteTimelineAsync(string timelineKey, string reason, string deletedBy, CancellationToken cancellationToken);
    }

    public record Timeline(string TimelineKey, int OwnerId, string DeviceDisplayName, TimelineSchema Schema)
    {
        /// <summary>
        /// The owner's id under another name.
        /// </summary>
        public int UserId => OwnerId;

        /// <summary>
        /// Falls back to the given name only when DeviceDisplayName is null; an empty name is kept.
        /// </summary>
        public string GetDeviceDisplayName(string defaultName) => DeviceDisplayName ?? defaultName;
    }

    public record TimelineSchema(TimelineType Type);

    public record TimelineType(string Name);
}
