/*
 * Finds a user by user type and key among users not marked as deleted and creates one on first
 * sight, except for ManicTimeUser sources, which must already exist. A per-key async lock around
 * the lookup and save keeps concurrent calls for the same type and key from each finding no user
 * and each creating one. An existing user's stored username is refreshed when the source reports a
 * different one. The batch method runs the single-user path for each source in turn. A third
 * method stores an encrypted lock secret on an existing user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// The result's flag is true only when this call created and saved the user; a found or
        /// username-updated user returns false.
        /// </summary>
        public async Task<GetOrCreateUserResult> GetOrCreateUserByKeyAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUserAsync)))
                using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
                {
                    var query =
                        UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                    var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
                    // SingleOrDefault throws if more than one non-deleted user shares the type and
                    // key, so at most one match is expected.
                    var user = users.SingleOrDefault();
                    if (user == null)
                    {
                        // This is an exact type check, so a subclass of ManicTimeUser is not
                        // caught here and falls through to creation.
                        if (userSource.GetType() == typeof(ManicTimeUser))
                        {
                            throw new UserNotFoundException();
                        }

                        // User was not found probably because this is the first call.
                        using (Profiler.Task("CreateUser"))
                        {
                            // Details are fetched with a 10-second timeout; a null username or
                            // name is stored as an empty string.
                            var details = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                            user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", details.Name ?? "");

                            user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                            return new GetOrCreateUserResult(user, true);
                        }
                    }
                    else
                    {
                        // The source username gets the same empty-string substitution used at
                        // creation, so a null source username matches a stored "" and triggers no
                        // save.
                        if (user.Username != (userSource.Username ?? ""))
                        {
                            // Update username because it can change.
                            user = await _userDatabase.SaveAsync(
                                user.Update(userSource.Username ?? "", user.Name, user.UserKey), cancellationToken).ConfigureAwait(false);
                        }
                    }

                    return new GetOrCreateUserResult(user, false);
            }
        }

        public async Task<ServerUser[]> GetOrCreateUsersByKeyAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(GetOrCreateUsersAsync)))
            {
                List<ServerUser> users = new();
                // Sources are processed one at a time, each taking its own lock; output order
                // follows input order, and any exception ends the whole batch.
                foreach (var userSource in userSources)
                {
                    var result = await GetOrCreateUserByKeyAsync(userSource, cancellationToken).ConfigureAwait(false);
                    users.Add(result.ServerUser);
                }
                return users.ToArray();
            }
        }

        public async Task<ServerUser?> LockUserWithSecretAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(LockUserAsync)))
            {
                // The direct cast throws InvalidCastException for any source that is not a
                // ManicTimeUser.
                var manicTimeUser = (ManicTimeUser)user;
                if (string.IsNullOrEmpty(manicTimeUser.LockSecret))
                {
                    throw new ArgumentException("LockUser arguments are missing.");
                }

                var query = UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey);
                var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
                var existingUser = users.SingleOrDefault();
                if (existingUser == null)
                {
                    // Returning null rather than throwing lets callers tell that no active user
                    // exists for this key.
                    return null;
                }

                var lockedUser = existingUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));

                return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
