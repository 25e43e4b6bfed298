/*
 * Two small helpers: one writes an exception to the application log as an error, the other removes
 * several items from a list.
 */
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared
{
    public static class ExceptionExtensions
    {
        public static void LogException(this Exception exception) => ApplicationLog.WriteError(exception);
    }

    public static class ListExtensions
    {
        public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
        {
            // Each item removes only the first equal element; items not in the list are skipped.
            foreach (var item in items)
                list.Remove(item);
        }
    }
}
