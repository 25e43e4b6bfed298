namespace Oblatix.ManicTime.Shared.Users
{
    public interface IUserDatabase
    {
        /// <summary>
        /// The schema that holds UserRow, for clauses written against it.
        /// </summary>
        string SchemaName { get; }

        Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

        /// <summary>
        /// Inserts a user without an id, else replaces the stored one; returns it as stored.
        /// </summary>
        Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

        /// <summary>
        /// Held until disposed; one holder at a time.
        /// </summary>
        Task<IDisposable> AcquireLockAsync(CancellationToken cancellationToken);

        Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

        Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

        /// <summary>
        /// Writes the user's names, logins and flags; secrets are kept.
        /// </summary>
        Task UpdateUserAsync(ServerUser user, CancellationToken cancellationToken);

        Task RenameOrDeleteUserAsync(int userId, string newUsername, bool stopAssignmentProcessing, CancellationToken cancellationToken);

        /// <summary>
        /// Suspends the user; null when there is no such user.
        /// </summary>
        Task<ServerUser> LockUserAsync(int userId, CancellationToken cancellationToken);

        Task<ServerUser> UnlockUserAsync(int userId, CancellationToken cancellationToken);

        Task DeleteAsync(int userId, CancellationToken cancellationToken);
    }
}
