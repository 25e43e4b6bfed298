/*
 * Unlocks a stored user when the caller's lock secret matches the encrypted one, records mail
 * errors, and copies Windows directory names onto stored users. Each method reads users through
 * the user database, skipping those marked as deleted, and writes changes with SaveAsync inside a
 * profiler scope. The batch name update calls the single-user update once per user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task<ServerUser> UnlockUserWithSecretAsync(IUserSource user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UnlockUserAsync"))
            {
                // The cast throws InvalidCastException for any user source that is not a
                // ManicTimeUser, and all four secrets must be non-empty before the database is
                // read.
                var manicTimeUser = (ManicTimeUser) user;
                if (string.IsNullOrEmpty(manicTimeUser.LockSecret) ||
                    string.IsNullOrEmpty(manicTimeUser.Password) ||
                    string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                    throw new ArgumentException("UnlockUser arguments are missing.");

                var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted
                    .WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                // SingleOrDefault throws if more than one record matches; a missing user, no
                // stored lock secret or a wrong secret returns null instead.
                var dbUser = allUsers.SingleOrDefault();
                if (dbUser == null || dbUser.LockSecret == null ||
                    !LockSecretMatches(TripleDesCipher.Decrypt(dbUser.LockSecret), manicTimeUser.LockSecret))
                    return null;

                // Only a hash of the password is kept, while token and cookie secret are stored
                // encrypted, like the lock secret read above.
                var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
                var unlockedUser = dbUser.Unlock(passwordHash, token, cookieSecret);
                return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UpdateNameFromActiveDirectory"))
            {
                // UserKey is treated as a Windows security id, so a lookup only happens under
                // Windows authentication; otherwise nothing changes.
                var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
                var windowsUser = authenticationType == "Windows"
                    ? _windowsUserFinder.FindBySecurityId(user.UserKey)
                    : null;
                if (windowsUser == null)
                    return;
                // The directory query is limited to 30 seconds, and a null result keeps the
                // current display name.
                var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
                var displayName = details?.Name;
                // Saving is skipped when the username is unchanged and the display name is unknown
                // or already equal; a changed username alone still saves.
                if ((displayName == null || user.DisplayName == displayName) && user.Username == windowsUser.Username)
                    return;
                await _userDatabase.SaveAsync(user.Update(windowsUser.Username, displayName ?? user.DisplayName, user.UserKey), cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        private static bool LockSecretMatches(string expected, string actual)
        {
            // Two nulls are equal and one null is unequal; otherwise the UTF-16 bytes are compared
            // in fixed time, and different lengths are unequal.
            if (expected == null || actual == null)
                return expected == actual;
            return CryptographicOperations.FixedTimeEquals(
                MemoryMarshal.AsBytes(expected.AsSpan()),
                MemoryMarshal.AsBytes(actual.AsSpan()));
        }

        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.SetMailErrorAsync"))
            {
                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(new[] {userId}),
                    cancellationToken).ConfigureAwait(false);
                var user = users.SingleOrDefault();
                if (user == null)
                    throw new ArgumentException($"User with id {userId} could not be found.");

                // Only ManicTime users that still hold a lock secret take a mail error; any other
                // record raises InvalidOperationException.
                if (user.UserType != "ManicTime")
                    throw new InvalidOperationException("Invalid user type");
                if (string.IsNullOrEmpty(user.LockSecret))
                    throw new InvalidOperationException("Invalid user active status.");
                user = user.SetMailError(mailError);
                await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task UpdateNamesFromActiveDirectoryBySecurityIdAsync(IEnumerable<ServerUser> users, 
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.UpdateNamesFromActiveDirectory"))
            {
                // Users are updated one at a time, so an exception stops the rest while earlier
                // saves remain.
                foreach (var user in users)
                {
                    await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
