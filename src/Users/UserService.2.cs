using Oblatix.ManicTime.Server.Handlers.Options;
using Oblatix.ManicTime.Server.Localization;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Requests a password reset for the specified user
    /// </summary>
    public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using IDisposable scope = this.forgetPasswordLog.BeginScope(manicTimeUser);

        // A null from the processor means the user could not be resolved; a not-found notice is
        // mailed and null is returned instead of throwing.
        if (await this.forgetPasswordUsers.ProcessAsync(manicTimeUser, cancellationToken) is not ServerUser fetchedUser)
        {
            var strings = this.services.Resolve<NotificationStrings>();
            this.notifier.Mail.Send(this.services.Resolve<Options<ApplicationOptions>>(), this.mailSender.SendAsync, strings.UserNotFoundSubject, strings.FormatForgetPasswordMessage(strings.ForgetPasswordUserNotFound), manicTimeUser, cancellationToken);
            return null;
        }

        // The reset mail is only sent for a user the processor returned.
        return await this.passwordResetMailer.SendAsync(fetchedUser, cancellationToken);
    }

    /// <summary>
    /// Resets the password for the specified user.
    /// </summary>
    public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using IDisposable scope = this.resetPasswordLog.BeginScope(manicTimeUser);

        // As in the forget flow, an unresolved user gets a not-found notice and null rather than
        // an exception.
        if (await this.resetPasswordUsers.ProcessAsync(manicTimeUser, cancellationToken) is not ServerUser fetchedUser)
        {
            var strings = this.services.Resolve<NotificationStrings>();
            this.notifier.Mail.Send(this.services.Resolve<Options<ApplicationOptions>>(), this.mailSender.SendAsync, strings.FormatResetPasswordMessage(strings.ResetPasswordUserNotFound), manicTimeUser, cancellationToken);
            return null;
        }

        return await this.passwordResetter.ProcessAsync(fetchedUser, cancellationToken);
    }

    /// <summary>
    /// Resets the password for the specified user.
    /// </summary>
    public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using IDisposable scope = this.resetPasswordHardLog.BeginScope(manicTimeUser);

        // The hard reset follows the same rule: an unresolved user leads to a notice and a null
        // result.
        if (await this.resetPasswordHardUsers.ProcessAsync(manicTimeUser, cancellationToken) is not ServerUser fetchedUser)
        {
            var strings = this.services.Resolve<NotificationStrings>();
            this.notifier.Mail.Send(this.services.Resolve<Options<ApplicationOptions>>(), this.mailSender.SendAsync, strings.FormatResetPasswordHardMessage(strings.ResetPasswordHardUserNotFound), manicTimeUser, cancellationToken);
            return null;
        }

        return await this.hardPasswordResetter.ResetAsync(fetchedUser, cancellationToken);
    }

    /// <summary>
    /// Change the email for the specified user.
    /// </summary>
    /// <param name="userId">The user id.</param>
    /// <param name="email">The new email.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using IDisposable scope = this.changeEmailLog.BeginScope(userId, email);
        // The address is stored as given, with no format or uniqueness check in this method; an
        // unknown id updates nothing.
        const string sql = "UPDATE usr SET email = @email WHERE id = @userId";

        await this.database.ExecuteAsync(sql, new(){
            { "email", email },
            { "userId", userId }
        }, cancellationToken);
    }

    /// <summary>
    /// Removes all expired password resets.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
    {
        using IDisposable scope = this.removeExpiredResetsLog.BeginScope();

        // Reset rows whose validTilTime is still in the future are kept; the cutoff is the
        // database clock, not the server clock.
        await this.database.ExecuteAsync("DELETE FROM usrprwres WHERE validTilTime < CURRENT_TIMESTAMP", null, cancellationToken);
    }

    /// <summary>
    /// Sets the mail error.
    /// </summary>
    /// <param name="userId">The user id.</param>
    /// <param name="mailError">The mail error.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
    {
        using IDisposable scope = this.setMailErrorLog.BeginScope(userId, mailError);
        const string sql = "UPDATE usr SET lastMailError = @mailError WHERE id = @userId";

        await this.database.ExecuteAsync(sql, new(){
            { "mailError", mailError },
            { "userId", userId }
        }, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        // Only non-special Windows accounts have a directory display name to sync; every other
        // user returns without touching the database.
        if (user.IsSpecial || user.UserType != "Windows") return;

        // Candidates are other Windows users that share this user's display name; the id filter
        // keeps the user from matching itself.
        var results = await this.database.QueryUsersAsync($"SELECT * FROM usr WHERE usertype = 'Windows' AND displayname = @displayName AND id <> @userId", new()
        {
            { "displayName", user.DisplayName },
            { "userId", user.UserId }
        }, cancellationToken) ?? Array.Empty<ServerUser>();

        var activeDirectory = new WindowsUser(user.Username, this.services.Resolve<ILogger<WindowsUser>>());

        // Only candidates whose key equals the directory key of this user's name are checked, so
        // same-named users with another key are left alone.
        foreach (var existingUser in results.Where(u => u.UserKey == activeDirectory.UserKey))
        {
            // Each directory lookup is awaited in turn, so one candidate is finished before the
            // next begins.
            await Task.Run(() =>
            {
                try
                {
                    var foundUser = new WindowsUser(existingUser.Username);

                    // The name is rewritten only when the directory still reports the shared
                    // display name and the comparer says the two records are different people.
                    if (foundUser.DisplayName == user.DisplayName && !this.userComparer.IsSameUser(existingUser, user))
                    {
                        this.UpdateDisplayName(existingUser.UserId, foundUser.DisplayName);
                    }
                }
                catch (Exception exception)
                {
                    // A failed lookup for one candidate is logged and swallowed, so the remaining
                    // candidates are still processed.
                    this.services.Resolve<ILogger<ApplicationContext>>().LogException(exception, "updateNameFromActiveDirectory");
                }
            }, cancellationToken);
        }
    }

    private async Task RemoveAllUserReferencesAsync(int userId, CancellationToken cancellationToken)
    {
        using IDisposable scope = this.removeReferencesLog.BeginScope(userId);
        await this.teamService.RemoveMemberAsync(userId, cancellationToken);
        // Rows tied to workspaces this user owns are deleted before the row keyed by the user's
        // own id.
        await this.database.ExecuteNonQueryAsync("DELETE FROM user ws WHERE workspaceId IN (SELECT id FROM workspace WHERE ownerId = @userId)", new()
        {
            { "userId", userId }
        }, cancellationToken);
        await this.database.ExecuteNonQueryAsync("DELETE FROM user WHERE id = @userId", new()
        {
            { "userId", userId }
        }, cancellationToken);
    }

    private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
    {
        using var scope = this.deleteWorkTimeSettingsLog.BeginScope(userId);
        // All settings are loaded and filtered here by owner, so the cost grows with the total
        // number of settings rather than this user's share.
        var idEnum = (await this.workTimeSettingsRepository.GetAllAsync(this.database, cancellationToken)).Where(s => s.OwnerId == userId).Select(s => s.Id);

        foreach (int id in idEnum)
        {
            // For each settings id, the rows that point at it are deleted first and the settings
            // record itself last.
            await this.database.ExecuteNonQueryAsync("DELETE FROM user ws WHERE cwtsId = @cwtsId", new()
            {
                { "cwtsId", id }
            }, cancellationToken);
            await this.database.ExecuteNonQueryAsync("DELETE FROM cwt WHERE cwtsId = @cwtsId", new()
            {
                { "cwtsId", id }
            }, cancellationToken);

            await this.workTimeSettingsRepository.DeleteAsync(this.database, id, cancellationToken);
        }
    }

    private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
    {
        using IDisposable scope = this.deleteTimelinesLog.BeginScope(userId);

        var idEnum = (await this.timelineRepository.GetAllAsync(this.database, cancellationToken)).Where(t => t.OwnerId == userId).Select(t => t.Id);

        foreach (var timelineId in idEnum)
        {
            // The ids of a timeline's entries are read first, because the rows in eintle are keyed
            // by those ids and must go before the entries.
            var rows = await this.database.QueryAsync("SELECT id FROM tle WHERE tleid = @timelineId", new()
            {
                { "timelineId", timelineId }
            }, cancellationToken);

            foreach (var row in rows)
            {
                // The cast assumes the id column comes back as an int; another numeric type would
                // throw here.
                await this.database.ExecuteNonQueryAsync("DELETE FROM eintle WHERE evntsvrcid = @databaseId", new()
                {
                    { "databaseId", (int)row["id"] }
                }, cancellationToken);
            }

            // Definitions and then entries are removed for each timeline, after the rows that
            // refer to its entries.
            await this.database.ExecuteNonQueryAsync("DELETE FROM tltdef WHERE tltlsvrcid = @databaseId", new()
            {
                { "databaseId", timelineId }
            }, cancellationToken);
            await this.database.ExecuteNonQueryAsync("DELETE FROM tle WHERE tleid = @timelineId", new()
            {
                { "timelineId", timelineId }
            }, cancellationToken);
        }
    }
    /// <summary>
    /// Creates a user source containing user credentials.
    /// </summary>
    public IUserSource CreateUserSource(string username, string displayName = null, string password = null, string token = null, string cookieSecret = null, string lockSecret = null, string passwordResetSecret = null)
    {
        return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
    }

    /// <summary>
    /// Deactivates the specified user.
    /// </summary>
    public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
    {
        using IDisposable scope = this.deactivateLog.BeginScope(serverUser);

        // Deactivation only clears the flag; the user row and its data stay in place.
        var updatedRows = await this.database.ExecuteNonQueryAsync("UPDATE usr SET isActive = 0 WHERE Id = @userId", new()
        {
            { "userId", serverUser.UserId }
        }, cancellationToken);

        // No updated row means no user had this id, so null is returned and the passed object is
        // left unchanged.
        if (updatedRows == 0) return null;
        // This is the same instance the caller passed in, so the caller's object also shows
        // IsActive as false.
        var user = serverUser;
        user.IsActive = false;
        return user;
    }
}
