/*
 * Removes everything tied to one user in a fixed sequence: timelines, server-role memberships,
 * team memberships, work-time settings, screenshots, the user record, then that user's scoped
 * global settings.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllUserReferences(int userId, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RemoveAllUserReferences"))
        {
            // Each step is awaited in turn, so an exception or cancellation stops the remaining
            // removals and leaves earlier ones already done.
            await DeleteTimelinesAsync(userId, cancellationToken).ConfigureAwait(false);

            await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(userId, cancellationToken);

            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

            foreach (var team in teams)
            {
                // All teams are loaded, but only those that list the user as a member are saved
                // back, with that member removed.
                if (team.Members.Any(m => m.UserId == userId))
                    await _teamDatabase.SaveAsync(team.RemoveMember(userId), cancellationToken).ConfigureAwait(false);
            }

            await DeleteWorkTimeSettingsAsync(userId, cancellationToken).ConfigureAwait(false);

            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(userId.ToString(), cancellationToken).ConfigureAwait(false);

            await _userDatabase.DeleteAsync(userId, cancellationToken).ConfigureAwait(false);

            // The updater is limited to the "User" scope keyed by this user's id.
            using (var globalAppSettings = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", userId.ToString()) }, cancellationToken: cancellationToken).ConfigureAwait(false))
            {
                // Every root key in that scope is deleted, then committed once before the updater
                // is disposed.
                foreach (string key in globalAppSettings.GetAllRootKeys())
                {
                    globalAppSettings.Delete(key);
                }

                await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
