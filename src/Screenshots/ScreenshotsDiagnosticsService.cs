/*
 * Deletes a user's screenshot folder from disk. The base folder is the global screenshots
 * setting's Dir or, when that is null, a default resolved once from configuration against the
 * content root.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Screenshots
{
    public class ScreenshotsDiagnosticsService
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly string _defaultDir;

        public ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings, IConfiguration configuration, IHostEnvironment environment)
        {
            _globalAppSettings = globalAppSettings;
            _defaultDir = Path.GetFullPath(configuration["Screenshots:DefaultDir"], environment.ContentRootPath);
        }

        /// <summary>
        /// Deletes the user's folder under the screenshots folder (the default one when none is set).
        /// </summary>
        public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
        {
            // Only the global scope is read, whatever the request's tenant. For example, a null
            // Dir, a default of /data/shots and userId 42 give /data/shots/42, which is deleted
            // recursively, and a missing folder is simply left alone.
            var folder = Path.Combine(_globalAppSettings.GetSnapshot(null, false).GetScreenshotsSettings().Dir ?? _defaultDir, userId);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            return Task.CompletedTask;
        }
    }
}
