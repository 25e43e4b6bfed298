/*
 * Opens connections to a SQLite file whose path comes from configuration, resolved against the
 * content root, and creates every table when constructed. Each caller opens its own connection
 * with Open and disposes it, and the static Execute and Command helpers bind named parameters,
 * turning null into DBNull. GlobalAppSettings uses the Setting table and ServerRoleDatabase uses
 * ServerRoleUserRow.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// The server's one SQLite database; the tables are created when the server starts.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// IF NOT EXISTS lets the schema run on every start, but a table that already exists keeps
        /// its old columns.
        /// </summary>
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS Setting (ScopeType TEXT NOT NULL, ScopeId TEXT NOT NULL, Key TEXT NOT NULL, Value TEXT NOT NULL,
    PRIMARY KEY (ScopeType, ScopeId, Key));
CREATE TABLE IF NOT EXISTS UserRow (ManicTimeUserId INTEGER PRIMARY KEY AUTOINCREMENT, UserType TEXT, UserKey TEXT, Username TEXT,
    DisplayName TEXT, FirstName TEXT, LastName TEXT, ExternalLogin TEXT, WindowsIdentifier TEXT, IsExternallyAuthenticated INTEGER,
    IsSuspended INTEGER, KeepsFirstLastName INTEGER, Password TEXT, Token TEXT, CookieSecret TEXT, LockSecret TEXT,
    PasswordResetSecret TEXT, PasswordResetDate TEXT, MailError TEXT, Status INTEGER, Deleted INTEGER, StopAssignmentProcessing INTEGER);
CREATE TABLE IF NOT EXISTS TeamRow (TeamId INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, IndividualSettings INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS TeamUserRow (TeamId INTEGER NOT NULL, ManicTimeUserId INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS ServerRoleUserRow (ServerRole TEXT NOT NULL, ManicTimeUserId INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS TimelineRow (TimelineKey TEXT PRIMARY KEY, OwnerId INTEGER, DeviceDisplayName TEXT, SchemaTypeName TEXT);";

        private readonly string _connectionString;

        public Database(IConfiguration configuration, IHostEnvironment environment)
        {
            var path = Path.GetFullPath(configuration["Database:Path"], environment.ContentRootPath);
            // Creates the folder first so that SQLite can create the file, so data/server.db under
            // content root /app creates /app/data.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
            using var connection = Open();
            // The schema is a single command text holding several CREATE statements.
            Execute(connection, Schema);
        }

        public SqliteConnection Open()
        {
            var connection = new SqliteConnection(_connectionString);
            // The connection is returned open, and the caller owns and disposes it.
            connection.Open();
            return connection;
        }

        public static int Execute(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = Command(connection, sql, parameters);
            return command.ExecuteNonQuery();
        }

        public static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            // The command is returned undisposed, so Execute disposes it and other callers have to
            // do the same.
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return command;
        }
    }
}
