using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling
{
    /// <summary>
    /// Times a piece of work until disposed and logs it at debug level.
    /// </summary>
    public static class Profiler
    {
        public static IDisposable Task([CallerMemberName] string name = "")
        {
            var stopwatch = Stopwatch.StartNew();
            return new ActionDisposable(() => ApplicationLog.Logger.LogDebug("{Name} took {Milliseconds} ms", name, stopwatch.ElapsedMilliseconds));
        }
    }
}
