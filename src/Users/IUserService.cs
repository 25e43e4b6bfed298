using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Manages the server's users.
/// </summary>
public interface IUserService
{
    /// <summary>
    /// Whether users can be edited on this server.
    /// </summary>
    bool CanEditUsers { get; }

    /// <summary>
    /// Deletes the user, with its team memberships and the teams without individual settings that
    /// are left without members.
    /// </summary>
    /// <param name="userId">id of the user to delete</param>
    /// <param name="cancellationToken">cancellation token to be used to notify that request was canceled</param>
    Task DeleteAsync(int userId, CancellationToken cancellationToken);

    /// <summary>
    /// Removes the team and server role memberships of users that no longer exist.
    /// </summary>
    /// <param name="cancellationToken">cancellation token to be used to notify that request was canceled</param>
    Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Updates the first and last names of the users from the directory, found by their Windows
    /// identifier; a name the directory does not have keeps the stored one.
    /// </summary>
    /// <param name="users">users to update</param>
    /// <param name="cancellationToken">cancellation token to be used to notify that request was canceled</param>
    Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken);

    /// <summary>
    /// Renames each user that shares its username with another and whose directory account is gone,
    /// by appending "_deleted".
    /// </summary>
    /// <param name="cancellationToken">cancellation token to be used to notify that request was canceled</param>
    Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Finds or creates a user for each source, in the order given.
    /// </summary>
    /// <param name="userSources">who the users are</param>
    /// <param name="cancellationToken">cancellation token to be used to notify that request was canceled</param>
    Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken);
}
