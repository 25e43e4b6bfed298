/*
 * Adds an IsNullOrEmpty extension so that a null list and a list with zero elements give the same
 * answer.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(this IList<T> collection)
        {
            return collection == null || collection.Count == 0;
        }
    }
}
