/*
 * Reads timelines from the TimelineRow table and deletes them by key, writing each deletion to the
 * application log. Both reads go through one query builder, which appends an optional where-clause
 * and maps each row to a Timeline record. Each call opens its own connection.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Timelines
{
    /// <summary>
    /// The timelines of TimelineRow.
    /// </summary>
    public class TimelineService : ITimelineService
    {
        private readonly Database _database;

        public TimelineService(Database database)
        {
            _database = database;
        }

        /// <summary>
        /// SingleOrDefault gives null when no row has the key, and throws if more than one does.
        /// </summary>
        public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
            Read("WHERE TimelineKey = @key", ("@key", timelineKey)).SingleOrDefault();

        public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => Read("");

        public Task DeleteTimelineAsync(string timelineKey, string reason, string deletedBy, CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            Database.Execute(connection, "DELETE FROM TimelineRow WHERE TimelineKey = @key", ("@key", timelineKey));
            // The message is written even when no row had the key, because the delete's row count
            // is not checked.
            ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}).");
            return Task.CompletedTask;
        }

        private Timeline[] Read(string where, params (string, object)[] parameters)
        {
            using var connection = _database.Open();
            using var command = Database.Command(connection, $"SELECT TimelineKey, OwnerId, DeviceDisplayName, SchemaTypeName FROM TimelineRow {where}", parameters);
            using var reader = command.ExecuteReader();
            var timelines = new List<Timeline>();
            // TimelineKey, OwnerId and SchemaTypeName are read without null checks and so must be
            // set; only DeviceDisplayName may be null.
            while (reader.Read())
                timelines.Add(new Timeline(reader.GetString(0), reader.GetInt32(1), reader.IsDBNull(2) ? null : reader.GetString(2),
                    new TimelineSchema(new TimelineType(reader.GetString(3)))));
            return timelines.ToArray();
        }
    }
}
