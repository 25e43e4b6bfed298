/*
 * Stores teams and their memberships in two SQLite tables through the shared Database helper,
 * opening a new connection on each call. Teams are read whole with their members, and saved by
 * rewriting the team row and then replacing all of its membership rows. Removals take a
 * where-clause written by the caller against the joined membership and team rows. The methods do
 * their work synchronously and return tasks that are already complete.
 */
namespace Oblatix.ManicTime.Shared.Teams
{
    /// <summary>
    /// Teams (TeamRow) and their members (TeamUserRow). Where-clauses are written against
    /// TeamUserRow as ut joined with TeamRow as t.
    /// </summary>
    public class TeamDatabase
    {
        /// <summary>
        /// Memberships as ut joined to their teams as t, so a clause can filter on columns of
        /// either table; the inner join leaves out a membership whose TeamId has no team row.
        /// </summary>
        private const string Members = "FROM TeamUserRow ut JOIN TeamRow t ON t.TeamId = ut.TeamId";
        private readonly Database _database;

        public TeamDatabase(Database database)
        {
            _database = database;
        }

        public Task RemoveAllTeamMembershipsAsync(string whereClause, CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            // The clause text goes into the SQL as it is, so it must start with WHERE (or be
            // empty) and use the ut and t aliases; an empty clause removes every membership that
            // has a team.
            Database.Execute(connection, $"DELETE FROM TeamUserRow WHERE rowid IN (SELECT ut.rowid {Members} {whereClause})");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the matching memberships, then those of their teams that are left without
        /// members.
        /// </summary>
        public Task RemoveAllTeamMembershipsAndTeams(string whereClause, CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            using var transaction = connection.BeginTransaction();
            // The matching rows and their team ids are copied first, because once the memberships
            // are deleted the join can no longer tell which teams lost members.
            Database.Execute(connection, $"CREATE TEMP TABLE Removed AS SELECT ut.rowid AS Id, ut.TeamId {Members} {whereClause}");
            Database.Execute(connection, "DELETE FROM TeamUserRow WHERE rowid IN (SELECT Id FROM Removed)");
            // Only teams that lost a member here and now have none are deleted: team 5 with users
            // 1 and 2 stays when the clause removes user 1, and goes when it removes both.
            Database.Execute(connection, "DELETE FROM TeamRow WHERE TeamId IN (SELECT TeamId FROM Removed) AND TeamId NOT IN (SELECT TeamId FROM TeamUserRow)");
            // Dropped before the commit so that no Removed table is left on the connection to
            // collide with a later CREATE.
            Database.Execute(connection, "DROP TABLE Removed");
            // The temporary table and both deletes take effect together; disposing the transaction
            // without a commit rolls them back.
            transaction.Commit();
            return Task.CompletedTask;
        }

        public Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            // All memberships are loaded into memory first, then matched to each team as the team
            // rows are read.
            var members = new List<(int TeamId, int UserId)>();
            using (var command = Database.Command(connection, "SELECT TeamId, ManicTimeUserId FROM TeamUserRow"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    members.Add((reader.GetInt32(0), reader.GetInt32(1)));
            var teams = new List<Team>();
            // Ordering by TeamId returns the teams in ascending id order.
            using (var command = Database.Command(connection, "SELECT TeamId, Name, IndividualSettings FROM TeamRow ORDER BY TeamId"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    teams.Add(new Team(reader.GetInt32(0), reader.GetString(1), reader.GetBoolean(2),
                        members.Where(m => m.TeamId == reader.GetInt32(0)).Select(m => new TeamMember(m.UserId)).ToArray()));
            return Task.FromResult(teams.ToArray());
        }

        /// <summary>
        /// Inserts a team without an id, else replaces the stored one with its members.
        /// </summary>
        public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
        {
            using var connection = _database.Open();
            using var transaction = connection.BeginTransaction();
            // TeamId 0 marks a new team. The insert returns the new rowid and the update returns
            // @id, so ExecuteScalar gives the stored id in both cases; an id with no row updates
            // nothing but is still returned.
            using var save = Database.Command(connection, team.TeamId == 0
                    ? "INSERT INTO TeamRow (Name, IndividualSettings) VALUES (@name, @individual); SELECT last_insert_rowid();"
                    : "UPDATE TeamRow SET Name = @name, IndividualSettings = @individual WHERE TeamId = @id; SELECT @id;",
                ("@id", team.TeamId), ("@name", team.Name), ("@individual", team.IndividualSettings));
            var saved = team with { TeamId = Convert.ToInt32(save.ExecuteScalar()) };
            // Memberships are replaced, not merged: every row for the team is deleted and each
            // entry of Members, duplicates included, is inserted again.
            Database.Execute(connection, "DELETE FROM TeamUserRow WHERE TeamId = @id", ("@id", saved.TeamId));
            foreach (var member in saved.Members)
                Database.Execute(connection, "INSERT INTO TeamUserRow (TeamId, ManicTimeUserId) VALUES (@id, @user)", ("@id", saved.TeamId), ("@user", member.UserId));
            // The team row and its memberships change together; if anything throws before this
            // line, disposal rolls the transaction back.
            transaction.Commit();
            return Task.FromResult(saved);
        }
    }

    public record Team(int TeamId, string Name, bool IndividualSettings, TeamMember[] Members)
    {
        /// <summary>
        /// Returns a copy without any member that has this user id; the original record and its
        /// array are left unchanged.
        /// </summary>
        public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
    }

    public record TeamMember(int UserId);

    public class TeamRow
    {
        public int TeamId { get; set; }
        public bool IndividualSettings { get; set; }
    }

    public class TeamUserRow
    {
        public int TeamId { get; set; }
        public int ManicTimeUserId { get; set; }
    }
}
