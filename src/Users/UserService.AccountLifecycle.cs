/*
 * Handles the account lifecycle part of UserService: creating a ManicTime-type user, changing a
 * user's email with a credential reset, deactivating and deleting. Each method gets or builds a
 * ServerUser, applies the matching ServerUser operation and persists the result through
 * _userDatabase.SaveAsync. Lookups use the not-marked-as-deleted query and then SingleOrDefault,
 * so more than one match throws instead of picking one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser> CreateManicTimeUserAsync (
        IUserSource user,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();

        // The direct cast throws InvalidCastException for any IUserSource that is not a
        // ManicTimeUser.
        var manicTimeUser = (ManicTimeUser) user;

        // Input is rejected before anything is encrypted or saved. An empty lock secret, an empty
        // username or a failed email check all raise the same ArgumentException.
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Username) || manicTimeUser.ValidateEmail() == false)
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        // Only the encrypted form of the lock secret is passed to ServerUser.CreateNew.
        var encryptedLockSecret = TripleDesCipher.Encrypt(manicTimeUser.LockSecret);

        var newUser = ServerUser.CreateNew(
            "ManicTime",
            manicTimeUser.UserKey,
            manicTimeUser.Username,
            manicTimeUser.DisplayName,
            null,
            null,
            null,
            encryptedLockSecret,
            1,
            null);

        return await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task ChangeUserEmailAsync(
        int userId,
        string email,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();

        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userId), cancellationToken)
            .ConfigureAwait(false);
        var user = users.SingleOrDefault();
        if (user == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // A user who exists but is not of ManicTime type gets UserNotFoundException, not the
        // NotFoundException thrown above.
        if (user.UserType != "ManicTime")
        {
            throw new UserNotFoundException();
        }

        // A fresh lock secret and password token are generated and encrypted, while the existing
        // password is passed through unchanged.
        var lockSecret = TripleDesCipher.Encrypt(_tokenGenerator.Generate());
        var passwordToken = TripleDesCipher.Encrypt(_tokenGenerator.Generate());
        // The new email is passed as both the first and third argument of Update, and the name is
        // kept.
        var newUser = user
            .Update(email, user.Name, email)
            .ResetPasswordHard(user.Password, lockSecret, passwordToken);

        // CancellationToken.None means cancellation cannot stop the save once the reset has been
        // built.
        await _userDatabase.SaveAsync(newUser, CancellationToken.None);

        _logger.LogInformation($"User updated: {user.UserId},{user.UserKey},{user.Username}");
    }

    public async Task<ServerUser?> Deactivate (
        ServerUser serverUser,
        CancellationToken cancellationToken)
    {
        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
            .ConfigureAwait(false);
        var user = users.SingleOrDefault();
        if (user == null)
        {
            // When no non-deleted user matches the type and key, the method returns null instead
            // of throwing.
            return null;
        }
        var deactivatedUser = user.Deactivate();
        return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task Delete(
        int userId,
        CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task();

        var user = (await _userDatabase
            .GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userId), cancellationToken)
            .ConfigureAwait(false))
            .SingleOrDefault();
        // A missing or already deleted user makes the call return without doing anything.
        if (user is null || user.Deleted)
        {
            return;
        }

        await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

        // References are removed only after the deletion is saved, so if this step fails the user
        // stays marked as deleted.
        await RemoveAllUserReferences(userId, cancellationToken).ConfigureAwait(false);
    }
}
