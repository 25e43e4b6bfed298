/*
 * Runs two housekeeping passes over the user database: one removes references to users marked as
 * deleted, and the other clears stale password-reset secrets from active users. Each pass loads
 * its users with one query and then handles them one at a time, awaiting each call before the
 * next.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
        {
            using var pf = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

            var deletedUsers = await _userDatabase.GetAsync(UserDatabaseQuery.AllMarkedAsDeleted, cancellationToken).ConfigureAwait(false);
            foreach (var deletedUser in deletedUsers)
            {
                // Calls run in sequence, so an exception for one user stops the rest of the loop.
                await RemoveAllUserReferences(deletedUser.UserId, cancellationToken);
            }
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using var pf = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");

            var users = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted, cancellationToken).ConfigureAwait(false);
            // A secret with no reset date counts as expired. For example, a reset made 25 hours
            // ago gives TotalDays of about 1.04, which is over 1, so it is cleared.
            var usersWithResetPassword = users
                .Where(a => a.PasswordResetSecret != null && (a.PasswordResetDate == null || (DateTime.Now - a.PasswordResetDate.Value).TotalDays > 1));

            foreach (var user in usersWithResetPassword)
            {
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
