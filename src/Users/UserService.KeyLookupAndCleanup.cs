/*
 * Extends the user service with per-user cleanup, key lookups and password-reset recording, all
 * reading and writing through the user database, settings and timeline services. The two private
 * delete helpers remove a user's custom work-time entries and timelines. Lookups match on user
 * type plus user key and skip users marked as deleted. Get-or-create holds the database lock
 * across the lookup and the save so that concurrent callers cannot both insert the same user.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        private async Task DeleteWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            var global = _globalAppSettings.GetSnapshot();
            var isV3 = global.AuthenticationType() == "OpenIdConnect";

            // With OpenIdConnect and multitenancy both on, the updater is taken from the general
            // scope; otherwise it is forced to the global scope. Obtaining it ignores the caller's
            // token, so only the commit can be cancelled.
            var settingsUpdater = isV3 && global.Get<bool>("multitenancy.enabled") ?
                await _globalAppSettings.GetUpdaterAsync(CancellationToken.None) :
                await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);


            // Disposing the updater ends the edit whether or not anything was committed.
            using (settingsUpdater)
            {
                var customWorkTimes = settingsUpdater.GetWorkTimeCustomWorkTime();

                var customWorkTimesToRemove = customWorkTimes.Where(cw => cw.UserId == userId).ToArray();

                // The commit only happens when the user had entries, so a user with no custom work
                // time causes no settings write.
                if (customWorkTimesToRemove.Any())
                {
                    customWorkTimes.RemoveRange(customWorkTimesToRemove);

                    settingsUpdater.SetWorkTimeCustomWorkTime(customWorkTimes);

                    await settingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task DeleteTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var allUserTimelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            // The full timeline list is fetched once and filtered here by owner.
            var timelinesToDelete = allUserTimelines.Where(t => t.UserId == userId);
            // Deletions run one after another, each awaited before the next, with "DeleteUser"
            // passed along to each delete.
            foreach (var timelineToDelete in timelinesToDelete)
            {
                await _timelineService.DeleteTimelineAsync(timelineToDelete.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync"))
            {
                // Both the reset secret and its date must be supplied; otherwise this throws
                // rather than returning null.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || !manicTimeUser.PasswordResetDate.HasValue)
                    throw new ArgumentException("ForgetPassword arguments are missing.");

                var userSource = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted
                    .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);

                // SingleOrDefault throws if more than one non-deleted user shares this type and
                // key.
                var user = userSource.SingleOrDefault();

                // A user with a non-empty LockSecret gets no reset recorded, and null is returned
                // just as for a missing user.
                if (user == null || !string.IsNullOrEmpty(user.LockSecret))
                    return null;

                // Only the encrypted form of the reset secret is passed to the user entity.
                var userChanges =
                    user.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret), manicTimeUser.PasswordResetDate.Value);

                return await _userDatabase.SaveAsync(userChanges, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerUser> GetByKeyAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetAsync"))
            {
                var userDatabaseQuery = UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(userSource.UserType,
                    userSource.UserKey);
                var users = await _userDatabase.GetAsync(userDatabaseQuery, cancellationToken).ConfigureAwait(false);
                // Returns null when no non-deleted user matches.
                return users.SingleOrDefault();
            }
        }

        public async Task<GetOrCreateUserResult> GetOrCreateAsync(IUserSource userSource, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.GetOrCreateAsync"))
            {
                using (await _userDatabase.AcquireLockAsync(cancellationToken).ConfigureAwait(false)) // acquire lock, to be sure that only one User will be created in the User Database
                {

                    var userDatabaseQuery = UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(userSource.UserType,
                        userSource.UserKey);
                    var users = await _userDatabase.GetAsync(userDatabaseQuery,cancellationToken).ConfigureAwait(false); // reload users from the user database - collection of users with the certain UserType and UserKey - so typically, only one record will be found in the UserDatabase
                    var user = users.SingleOrDefault();
                    if(user == null) // if there is no user, create a user
                    {
                        // The new user is built from the source; a blank username falls back to
                        // first name "Unknown" with the user key as last name, which source
                        // details may then replace.
                        user = ServerUser.FromUserSource(userSource);
                        if(string.IsNullOrWhiteSpace(user.Username))
                            user.SetFirstAndLastName("Unknown", user.UserKey);

                        var userDetails = await userSource.GetUserDetailsAsync(); // get details of the user: user.Username, user.Email, etc.
                        if(userDetails != null)
                            user.SetUserDetails(userDetails);

                        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                    }

                    // The created flag is true exactly when the lookup found no rows, i.e. when
                    // this call saved a new user.
                    return new GetOrCreateUserResult(user, users.Length == 0);
                }
            }
        }
    }
}
