/*
 * Deletes server-role memberships from the SQLite table ServerRoleUserRow, either through a filter
 * the caller writes or for a single user, and each call opens and disposes its own connection.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Security.ServerRoles
{
    /// <summary>
    /// Members of server roles (ServerRoleUserRow); where-clauses are written against it as m.
    /// </summary>
    public class ServerRoleDatabase
    {
        private readonly Database _database;

        public ServerRoleDatabase(Database database)
        {
            _database = database;
        }

        public Task RemoveAllMembershipsAsync(string whereClause, CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            // The clause is inserted into the SQL as text and can refer to the table only as m.
            // For example, "WHERE m.ServerRole = 'Admin'" removes that role's members, and an
            // empty clause removes every row.
            Database.Execute(connection, $"DELETE FROM ServerRoleUserRow WHERE rowid IN (SELECT m.rowid FROM ServerRoleUserRow m {whereClause})");
            return Task.CompletedTask;
        }

        public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            // The user id is bound as a parameter, and this one statement removes that user from
            // every role.
            Database.Execute(connection, "DELETE FROM ServerRoleUserRow WHERE ManicTimeUserId = @userId", ("@userId", userId));
            return Task.CompletedTask;
        }
    }

    public class ServerRoleUserRow
    {
        public string ServerRole { get; set; }
        public int ManicTimeUserId { get; set; }
    }
}
