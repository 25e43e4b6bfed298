/*
 * Manages server user records: it deletes users with their shared team data, removes memberships
 * that point at users no longer stored, refreshes first and last names from a Windows directory
 * lookup, renames duplicate usernames whose Windows account can no longer be found, and finds or
 * creates users from an IUserSource. GetOrCreateUserAsync holds a lock keyed by username around
 * GetAsync and CreateUserAsync, so concurrent calls for the same username cannot both miss the
 * lookup and both create a record. Both CreateUserAsync overloads end in a save to the user
 * database, and locking and unlocking act by user id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Handlers.WebSite;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users; 

/// <summary>
/// User service allow you to manage users and access control lists
/// </summary>
public partial class UserService : IUserService
{
    /// <summary>
    /// Used only by GetOrCreateUserAsync and keyed by username, so lookups for different usernames
    /// do not wait on each other.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new(logging: true);
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;

    public UserService(IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase, TeamDatabase teamDatabase,
        IWindowsUserFinder windowsUserFinder, ITimelineService timelineService, PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService, GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger, TokenGenerator tokenGenerator)
    {
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _passwordHasher = passwordHasher;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _logger = logger;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _tokenGenerator = tokenGenerator;
    }

    ///<inheritdoc />
    public bool CanEditUsers => true;

    /// <inheritdoc />
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // Removes the user's memberships and teams only for teams whose IndividualSettings is
        // false, and does this before deleting the user row; memberships in other teams can be
        // cleared later by RemoveAllDeletedUserReferencesAsync.
        await _teamDatabase.RemoveAllTeamMembershipsAndTeams(
            whereClause:
            $"WHERE ut.{nameof(TeamUserRow.ManicTimeUserId)} = {userId} AND t.{nameof(TeamRow.IndividualSettings)} = false",
            cancellationToken: cancellationToken);
        await _userDatabase.DeleteAsync(userId: userId, cancellationToken: cancellationToken);
    }

    /// <inheritdoc />
    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        // The subquery reads ids from the user database's own schema and table, so a team
        // membership row for a user id that no longer exists there (say 7) is removed here, and
        // the same is done for server role memberships next.
        await _teamDatabase.RemoveAllTeamMembershipsAsync(
            whereClause:
            $"WHERE ut.{nameof(TeamUserRow.ManicTimeUserId)} NOT IN (SELECT {nameof(UserRow.ManicTimeUserId)} FROM {_userDatabase.SchemaName}.{nameof(UserRow)})",
            cancellationToken: cancellationToken);
        await _serverRoleDatabase.RemoveAllMembershipsAsync(
            whereClause:
            $"WHERE m.{nameof(ServerRoleUserRow.ManicTimeUserId)} NOT IN (SELECT {nameof(UserRow.ManicTimeUserId)} FROM {_userDatabase.SchemaName}.{nameof(UserRow)})",
            cancellationToken: cancellationToken);
    }

    /// <inheritdoc />
    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            Task<ServerUser?> findByWindowsIdentifierTask;
            try
            {
                // Starting the lookup can throw before any task exists; the catch below logs that
                // and moves on to the next user.
                findByWindowsIdentifierTask = _windowsUserFinder.FindByWindowsIdentifierAsync(user.WindowsIdentifier, cancellationToken);
                // Unwraps nested AggregateExceptions down to the first inner exception that is not
                // an aggregate and logs it; it logs nothing if the chain ends in null.
                static void loggingAction(Task<ServerUser?> task)
                {
                    var exception = task.Exception?.InnerException;
                    if (exception is null)
                    {
                        return;
                    }

                    while (exception is AggregateException aggregateException)
                    {
                        exception = aggregateException.InnerException;
                        if (exception is null)
                        {
                            return;
                        }
                    }
                    exception.LogException();
                }
                // The continuation runs only when the lookup faults, so each failed lookup is
                // logged once; the continuation task itself is not awaited.
                findByWindowsIdentifierTask.ContinueWith(loggingAction, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception exception)
            {
                exception.LogException();
                continue;
            }
            try
            {
                // The filter catches only when the lookup task faulted; a canceled lookup is not
                // faulted, so its exception leaves the method and stops the whole loop.
                await findByWindowsIdentifierTask;
            }
            catch (Exception) when (findByWindowsIdentifierTask.IsFaulted)
            {
                // loggingAction has logged it; the other users are still updated.
                continue;
            }
            // The task has already completed here, so this await just returns its result.
            var userFromActiveDirectory = await findByWindowsIdentifierTask;
            // No directory match leaves the stored user unchanged.
            if (userFromActiveDirectory == null)
            {
                continue;
            }
            // A null name from the directory still counts as different, but the ?? below keeps the
            // stored value: stored "Ann" "Lee" with directory null "Li" is saved as "Ann" "Li",
            // and directory null "Lee" causes a write with the same names.
            if (user.FirstName != userFromActiveDirectory.FirstName || user.LastName != userFromActiveDirectory.LastName)
            {
                var modifiedUser = new ServerUser
                {
                    ManicTimeUserId = user.ManicTimeUserId,
                    Username = user.Username,
                    LastName = userFromActiveDirectory.LastName ?? user.LastName,
                    FirstName = userFromActiveDirectory.FirstName ?? user.FirstName,
                    ExternalLogin = user.ExternalLogin,
                    IsExternallyAuthenticated = user.IsExternallyAuthenticated,
                    IsSuspended = user.IsSuspended,
                    KeepsFirstLastName = user.KeepsFirstLastName,
                    WindowsIdentifier = user.WindowsIdentifier
                };
                await _userDatabase.UpdateUserAsync(user: modifiedUser,
                    cancellationToken: cancellationToken);
            }
        }

    }

    /// <inheritdoc />
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken: cancellationToken);
        // Groups by exact username using the dictionary's default ordinal comparison, so "Bob" and
        // "bob" are not duplicates here even when UsernameComparisonIgnoreCase is set.
        var usernameDictionary = new Dictionary<string, HashSet<ServerUser>>();
        foreach (var user in users)
        {
            var hashSet = usernameDictionary.GetValueOrDefault(user.Username);
            if (hashSet is null)
            {
                hashSet = new HashSet<ServerUser>();
                usernameDictionary[user.Username] = hashSet;
            }
            hashSet.Add(user);
        }

        foreach (var kp in usernameDictionary.Where(kp => kp.Value.Count > 1))
        {
            var duplicateUsers = kp.Value;
            // Whichever user the set yields first is kept untouched; only the others in the group
            // are checked.
            var duplicateUser = duplicateUsers.First();
            foreach (var duplicate in duplicateUsers.Where(o => o.ManicTimeUserId != duplicateUser.ManicTimeUserId).ToArray())
            {
                // A duplicate with no Windows identifier cannot be checked against the directory
                // and is left as is.
                if (string.IsNullOrEmpty(duplicate.WindowsIdentifier))
                {
                    continue;
                }

                var windowsUser = await _windowsUserFinder.FindByWindowsIdentifierAsync(
                    identifier: duplicate.WindowsIdentifier, cancellationToken: cancellationToken);
                // The account still exists in the directory, so this duplicate is kept.
                if (windowsUser is not null)
                {
                    continue;
                }

                // A duplicate whose Windows account was not found is renamed with a suffix, for
                // example "jsmith" becoming "jsmith_deleted".
                await _userDatabase.RenameOrDeleteUserAsync(userId: duplicate.ManicTimeUserId,
                    newUsername: duplicate.Username + "_deleted", stopAssignmentProcessing: true,
                    cancellationToken: cancellationToken);
            }
        }
    }

    /// <inheritdoc />
    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var result = new List<ServerUser>();
        foreach (var userSource in userSources)
        {
            // Sources are processed one at a time, each through the per-username lock; the result
            // keeps input order and drops the IsNew flag.
            var serverUser = await GetOrCreateUserAsync(userSource: userSource, cancellationToken: cancellationToken);
            result.Add(serverUser.User);
        }

        return result.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // The lock covers both the lookup and the create, so a second caller with the same
        // username waits and then finds the user the first one saved.
        using (await _getOrCreateUserLock.WriterLockAsync(userSource.Username))
        {
            var user = await GetAsync(userSource: userSource, cancellationToken: cancellationToken);
            if (user is not null)
            {
                return new GetOrCreateUserResult(User: user, IsNew: false);
            }
            user = await CreateUserAsync(user: userSource, cancellationToken: cancellationToken);
            return new GetOrCreateUserResult(User: user, IsNew: true);
        }
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        // Every call loads all users and matches in memory.
        var existingUsers = await _userDatabase.GetAllUsersAsync(cancellationToken: cancellationToken);
        // The setting decides case handling for external login and username only; Windows
        // identifiers are always compared ignoring case.
        var usernameComparison = _globalAppSettings.UsernameComparisonIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Returns the first stored user matching any of three tests: equal Windows identifier when
        // the source has one, equal external login, or equal username when neither side is
        // externally authenticated. Example with case ignored: source "Bob", not external, matches
        // stored "bob" only if that stored user is not external either.
        return existingUsers.FirstOrDefault(u =>
            userSource.WindowsIdentifier is not null && string.Equals(u.WindowsIdentifier,
                userSource.WindowsIdentifier, comparisonType: StringComparison.OrdinalIgnoreCase)
            || u.ExternalLogin is not null && string.Equals(u.ExternalLogin, userSource.ExternalUsername, comparisonType: usernameComparison)
            || !u.IsExternallyAuthenticated && !userSource.IsExternallyAuthenticated && string.Equals(u.Username, userSource.Username, comparisonType: usernameComparison));
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // ManicTimeUserId is left unset, and the overload below stores a null password hash.
        var newUser = new ServerUser
        {
            Username = user.Username,
            FirstName = user.FirstName,
            LastName = user.LastName,
            ExternalLogin = user.ExternalUsername,
            WindowsIdentifier = user.WindowsIdentifier,
            IsExternallyAuthenticated = user.IsExternallyAuthenticated
        };

        return await CreateUserAsync(user: newUser, passwordHash: null, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Saves a new user with the given password hash.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(ServerUser user, string passwordHash, CancellationToken cancellationToken)
    {
        // Overwrites the password on the caller's own object before saving; the value returned is
        // what the database save returns.
        user.Password = passwordHash;
        return await _userDatabase.SaveAsync(user, cancellationToken);
    }



    /// <summary>
    /// Lock given user
    /// </summary>
    /// <param name="user">user to be locked</param>
    /// <param name="cancellationToken">cancellation token to be used to notify that request was canceled</param>
    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // Only the source's ManicTimeUserId is used, and a null result from the database is passed
        // straight back.
        return await _userDatabase.LockUserAsync(userId: user.ManicTimeUserId, cancellationToken: cancellationToken);
    }
    /// <summary>
    /// Unlock given user, so it can login
    /// </summary>
    /// <param name="user">user to be unlocked</param>
    /// <param name="cancellationToken">cancellation token to be used to notify that request was canceled</param>
    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // Same as LockUserAsync, acting only on the source's ManicTimeUserId.
        return await _userDatabase.UnlockUserAsync(userId: user.ManicTimeUserId, cancellationToken: cancellationToken);
    }
}
