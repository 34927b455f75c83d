/*
 * Collects any sequence into a HashSet, keeping one copy of each equal item under the default
 * equality comparer; a null sequence throws when it is enumerated.
 */
using System.Collections.Generic;

namespace ViewSync.Extensions
{
    public static class IEnumerableExtensions
    {
        public static HashSet<T> ToHashSet<T>(this IEnumerable<T> enumerable)
        {
            var hashSet = new HashSet<T>();
            foreach (T item in enumerable)
            {
                if (!hashSet.Contains(item))
                {
                    hashSet.Add(item);
                }
            }
            return hashSet;
        }
    }
}
