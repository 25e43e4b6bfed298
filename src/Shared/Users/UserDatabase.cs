/*
 * Stores ServerUser objects in the UserRow table and maps columns to properties by reflection:
 * every writable property except the id is a column of the same name. Reads build a SELECT from a
 * caller's where-text and parameters, then convert each value to its property's type. Writes
 * either insert all columns and take the new rowid, or update a chosen set of columns by id. Each
 * call opens its own connection, and a one-slot semaphore gives callers an exclusive lock that
 * they release by disposing it.
 */
using System.Globalization;
using System.Reflection;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Users
{
    public class UserDatabase : IUserDatabase
    {
        /// <summary>
        /// UserId and Name cannot be written and so are left out, and the id is handled on its own;
        /// every remaining property needs a UserRow column with the same name.
        /// </summary>
        private static readonly PropertyInfo[] Columns = typeof(ServerUser).GetProperties()
            .Where(p => p.CanWrite && p.Name != nameof(ServerUser.ManicTimeUserId)).ToArray();

        /// <summary>
        /// The subset that UpdateUserAsync writes; DisplayName, Status, Deleted and the secrets
        /// stay as stored.
        /// </summary>
        private static readonly string[] ProfileColumns =
        {
            nameof(ServerUser.Username), nameof(ServerUser.FirstName), nameof(ServerUser.LastName), nameof(ServerUser.ExternalLogin),
            nameof(ServerUser.IsExternallyAuthenticated), nameof(ServerUser.IsSuspended), nameof(ServerUser.KeepsFirstLastName),
            nameof(ServerUser.WindowsIdentifier)
        };

        private readonly Database _database;
        /// <summary>
        /// A single slot means one holder at a time. The other methods here do not take it, so it
        /// orders only the callers of AcquireLockAsync.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);

        public UserDatabase(Database database)
        {
            _database = database;
        }

        public string SchemaName => "main";

        public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
            Task.FromResult(Query(query.Where, query.Parameters));

        /// <summary>
        /// 1 = 1 matches every row, including those marked as deleted.
        /// </summary>
        public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken) => Task.FromResult(Query("1 = 1"));

        public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
            GetAsync(new UserDatabaseQuery("1 = 1", Array.Empty<(string, object)>()).WithUserIds(userIds), cancellationToken);

        public Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            // One list carries every column plus the id, so the insert and the update can share
            // it.
            var parameters = Columns.Select(c => ("@" + c.Name, c.GetValue(user))).Append(("@id", user.ManicTimeUserId)).ToArray();
            if (user.ManicTimeUserId == 0)
            {
                using var insert = Database.Command(connection,
                    $"INSERT INTO UserRow ({string.Join(", ", Columns.Select(c => c.Name))}) VALUES ({string.Join(", ", Columns.Select(c => "@" + c.Name))}); SELECT last_insert_rowid();",
                    parameters);
                // The id is written into the object that was passed in, and that same object is
                // returned.
                user.ManicTimeUserId = Convert.ToInt32(insert.ExecuteScalar());
            }
            else
            {
                // Every column is written, so the object's secrets and flags overwrite the stored
                // ones.
                Update(connection, Columns.Select(c => c.Name), parameters);
            }
            return Task.FromResult(user);
        }

        public async Task<IDisposable> AcquireLockAsync(CancellationToken cancellationToken)
        {
            // If the wait is cancelled it throws before a slot is taken, so nothing needs
            // releasing.
            await _lock.WaitAsync(cancellationToken);
            return new ActionDisposable(() => _lock.Release());
        }

        public Task UpdateUserAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            // Values are read by property name, so each ProfileColumns entry must be both a
            // ServerUser property and a UserRow column.
            Update(connection, ProfileColumns, ProfileColumns.Select(c => ("@" + c, typeof(ServerUser).GetProperty(c).GetValue(user)))
                .Append(("@id", user.ManicTimeUserId)).ToArray());
            return Task.CompletedTask;
        }

        public Task RenameOrDeleteUserAsync(int userId, string newUsername, bool stopAssignmentProcessing, CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            // Only Username and StopAssignmentProcessing change; the row itself is kept.
            Update(connection, new[] { nameof(ServerUser.Username), nameof(ServerUser.StopAssignmentProcessing) },
                ("@Username", newUsername), ("@StopAssignmentProcessing", stopAssignmentProcessing), ("@id", userId));
            return Task.CompletedTask;
        }

        public Task<ServerUser> LockUserAsync(int userId, CancellationToken cancellationToken) => SetSuspended(userId, true);

        public Task<ServerUser> UnlockUserAsync(int userId, CancellationToken cancellationToken) => SetSuspended(userId, false);

        public Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            Database.Execute(connection, "DELETE FROM UserRow WHERE ManicTimeUserId = @id", ("@id", userId));
            return Task.CompletedTask;
        }

        private async Task<ServerUser> SetSuspended(int userId, bool suspended)
        {
            // The connection is closed before the re-read, which opens its own.
            using (var connection = _database.Open())
                Update(connection, new[] { nameof(ServerUser.IsSuspended) }, ("@IsSuspended", suspended), ("@id", userId));
            // Returns the row as read back, or null when the id has no row and the update changed
            // nothing.
            return (await GetUsersAsync(CancellationToken.None, userId)).SingleOrDefault();
        }

        private static void Update(Microsoft.Data.Sqlite.SqliteConnection connection, IEnumerable<string> columns, params (string, object)[] parameters)
        {
            // Each column becomes "Name = @Name"; for example, IsSuspended gives UPDATE UserRow
            // SET IsSuspended = @IsSuspended WHERE ManicTimeUserId = @id.
            Database.Execute(connection, $"UPDATE UserRow SET {string.Join(", ", columns.Select(c => $"{c} = @{c}"))} WHERE ManicTimeUserId = @id", parameters);
        }

        private ServerUser[] Query(string where, params (string, object)[] parameters)
        {
            using var connection = _database.Open();
            // The where-text follows WHERE directly and must not repeat the keyword; rows come
            // back in ascending id order.
            using var command = Database.Command(connection, $"SELECT * FROM UserRow WHERE {where} ORDER BY ManicTimeUserId", parameters);
            using var reader = command.ExecuteReader();
            var users = new List<ServerUser>();
            while (reader.Read())
            {
                // The id is set first because Columns leaves it out.
                var user = new ServerUser { ManicTimeUserId = Convert.ToInt32(reader[nameof(ServerUser.ManicTimeUserId)]) };
                foreach (var column in Columns)
                {
                    var value = reader[column.Name];
                    // DBNull becomes null, and a nullable property is converted to its underlying
                    // type. For example, an Int64 0 read for IsSuspended becomes false, and a
                    // stored date becomes the DateTime inside DateTime?.
                    column.SetValue(user, value is DBNull ? null
                        : Convert.ChangeType(value, Nullable.GetUnderlyingType(column.PropertyType) ?? column.PropertyType, CultureInfo.InvariantCulture));
                }
                users.Add(user);
            }
            return users.ToArray();
        }
    }
}
