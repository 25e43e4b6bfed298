/*
 * Builds the message logged for a failure on a timeline and adds details looked up through the
 * timeline service and the user database. CreateTimelineErrorMessageAsync asks
 * GetTimelineDetailsAsync for four values: the key, the owner's display name, the device display
 * name and the schema type name. If that lookup returns null, because the timeline is missing or
 * the lookup threw, the message falls back to the bare key. In both cases the exception's full
 * ToString text ends the message.
 */
using System;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            var tuple = await GetTimelineDetailsAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (tuple != null)
                return $"Error on timeline {tuple.Item1}, {tuple.Item2}, {tuple.Item3}, {tuple.Item4}. {ex}";
            
            return $"Error on timeline {timelineKey}. {ex}";
        }
        
        private async Task<Tuple<string, string, string, string>> GetTimelineDetailsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken)
                                                     .ConfigureAwait(false);
                if (timeline == null)
                    return null;

                // The user is fetched by the timeline's owner id. SingleOrDefault yields null when
                // no user matches, which becomes an empty name, and it throws when more than one
                // user matches.
                var serverUser = (await _userDatabase.GetUsersAsync(cancellationToken,
                                                                    timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault();

                return Tuple.Create(timelineKey,
                                    serverUser == null ? "" : serverUser.DisplayName,
                                    timeline.GetDeviceDisplayName(null),
                                    timeline.Schema.Type.Name);
            }
            catch (Exception ex)
            {
                // Any lookup failure, including the SingleOrDefault case above, is logged and
                // turned into null so the caller still gets the key-only message and the failure
                // is not propagated.
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
