/*
 * Builds the where-text and parameter list for reads of UserRow; each With method returns a new
 * query with one more AND condition.
 */
namespace Oblatix.ManicTime.Shared.Users
{
    /// <summary>
    /// Conditions on UserRow, all of which a user must meet.
    /// </summary>
    public record UserDatabaseQuery(string Where, (string Name, object Value)[] Parameters)
    {
        public static readonly UserDatabaseQuery AllNotMarkedAsDeleted = new("Deleted = 0", Array.Empty<(string, object)>());
        public static readonly UserDatabaseQuery AllMarkedAsDeleted = new("Deleted = 1", Array.Empty<(string, object)>());

        public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) =>
            new($"{Where} AND UserType = @userType AND UserKey = @userKey", Parameters.Append(("@userType", userType)).Append(("@userKey", userKey)).ToArray());

        public UserDatabaseQuery WithUserIds(params int[] userIds) =>
            new($"{Where} AND ManicTimeUserId IN ({string.Join(",", userIds.Select((_, i) => $"@userId{i}"))})", Parameters.Concat(userIds.Select((id, i) => ($"@userId{i}", (object)id))).ToArray());
    }
}
