/*
 * Renames all but one user in each group whose usernames differ only in letter case, and resets a
 * user's password with or without checking a stored reset secret. Renaming reads every user once,
 * picks one record to keep per group and saves each renamed record separately. Both reset methods
 * load one non-deleted user by type and key. They then hash the new password, encrypt the token
 * and cookie secret, and save.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    private async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var profile = Profiler.Task("UserService.RenameDuplicateUsernames");

        // Users whose name already ends in "_old", in any case, are skipped so that a later run
        // neither renames them again nor counts them as duplicates.
        var allUsers =
            (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).
            //Exclude users that were already renamed:
            Where(user => !user.Username.EndsWith("_old", StringComparison.InvariantCultureIgnoreCase));

        //Group by case-insensitive username: 
        var allUsersGroupedByUsername = allUsers.GroupBy(
            user => user.Username,
            StringComparer.InvariantCultureIgnoreCase
        ).ToDictionary(
            group => group.Key.ToLower(),
            group => group.ToArray()
        ).Where(
            //Select only duplicate usernames
            keyValuePair => keyValuePair.Value.Length > 1
        );

        // Keys are lower-cased usernames, and only groups of two or more users reach this loop, so
        // "Ann" and "ANN" form one entry keyed "ann".
        foreach (var usersWithSameUsername in allUsersGroupedByUsername)
        {
            // Only with Windows authentication is the lower-cased name looked up as a Windows
            // account; otherwise the first record of the group is kept.
            var windowsUser = _globalAppSettings.GetSnapshot(null, false).AuthenticationType() == "Windows"
                ? _windowsUserFinder.Find(usersWithSameUsername.Key)
                : null;
            ServerUser? activeUser = null;
            if (windowsUser != null)
            {
                // SingleOrDefault throws if several records match the Windows account, and with no
                // match the first record is kept instead.
                activeUser = usersWithSameUsername.Value.SingleOrDefault(user => user.IsForSameWindowsUser(windowsUser));
                activeUser ??= usersWithSameUsername.Value.First();
            }
            else
            {
                activeUser = usersWithSameUsername.Value.First();
            }

            int i = 0;
            foreach (var user in usersWithSameUsername.Value.Where(user => user != activeUser))
            {
                // For "Ann", "ANN" and "ann" with "Ann" kept, the first renamed record gets "_old"
                // and the next "_old1", giving "ANN_old" and "ann_old1".
                var oldUsername = user.Username + "_old" + (i == 0 ? "" : i.ToString());
                await _userDatabase.SaveAsync(
                    user.Update(oldUsername, user.DisplayName, user.UserKey),
                    cancellationToken
                ).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {oldUsername}.");
                i = i + 1;
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(
        ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken
    )
    {
        using var profile = Profiler.Task("UserService.ResetPasswordAsync");

        // A null or empty value among the four throws before any lookup.
        if (String.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
            || String.IsNullOrEmpty(manicTimeUser.Password)
            || String.IsNullOrEmpty(manicTimeUser.Token)
            || String.IsNullOrEmpty(manicTimeUser.CookieSecret)
           )
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        // Null when no non-deleted user has this type and key; SingleOrDefault throws if several
        // do.
        var user = (await _userDatabase.GetAsync(
            UserDatabaseQuery.AllNotMarkedAsDeleted.
                WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
            cancellationToken
        ).ConfigureAwait(false)).SingleOrDefault();

        // The stored secret is held encrypted, so it is decrypted and compared exactly; a missing
        // user, a missing stored secret or a mismatch returns null and saves nothing.
        if (user == null
            || user.PasswordResetSecret == null
            || TripleDesCipher.Decrypt(user.PasswordResetSecret) != manicTimeUser.PasswordResetSecret)
        {
            return null;
        }

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var cookieSecretHash = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        var tokenHash = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var passwordResetUser = user.ResetPassword(passwordHash, tokenHash, cookieSecretHash);

        return await _userDatabase.SaveAsync(passwordResetUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> ResetPasswordHardAsync(
        ManicTimeUser manicTimeUser,
        CancellationToken cancellationToken
    )
    {
        using var profile = Profiler.Task("UserService.ResetPasswordHardAsync");

        // No reset secret is needed here, so any non-deleted user found by type and key gets the
        // new password, token and cookie secret.
        if (String.IsNullOrEmpty(manicTimeUser.Password)
            || String.IsNullOrEmpty(manicTimeUser.Token)
            || String.IsNullOrEmpty(manicTimeUser.CookieSecret)
           )
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var user = (await _userDatabase.GetAsync(
            UserDatabaseQuery.AllNotMarkedAsDeleted.
                WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey),
            cancellationToken
        ).ConfigureAwait(false)).SingleOrDefault();

        if (user == null)
        {
            return null;
        }

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var cookieSecretHash = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        var tokenHash = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var passwordResetUser = user.ResetPasswordHard(passwordHash, tokenHash, cookieSecretHash);

        return await _userDatabase.SaveAsync(passwordResetUser, cancellationToken).ConfigureAwait(false);
    }
}
