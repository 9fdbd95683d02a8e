/*
 * Lazily flattens a tree of items into one depth-first sequence in which each parent comes before
 * its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briretro.BLL.Extensions
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> Traverse<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> childSelector)
        {
            foreach (var item in items)
            {
                yield return item;
                // Null children count as none. For example, A with children B (which has child C)
                // and D yields A, B, C, D. A cyclic child graph never ends.
                foreach (var child in (childSelector(item) ?? Enumerable.Empty<T>()).Traverse(childSelector))
                {
                    yield return child;
                }
            }
        }
    }
}
