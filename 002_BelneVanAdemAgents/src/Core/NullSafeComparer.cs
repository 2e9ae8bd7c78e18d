// Ignore Spelling: Functional

using System;
using System.Collections.Generic;

namespace BelneVan.Adem.Agents.Core
{
    /// <summary>
    /// Builds comparers that put null before any non-null value, so the wrapped delegate is only
    /// ever called with two non-null arguments.
    /// </summary>
    public static class NullSafeComparer
    {
        public static IComparer<T> Create<T>(Func<T, T, int> comparer)
        {
            return new FunctionalComparer<T>(comparer);
        }

        private struct FunctionalComparer<T> : IComparer<T>
        {
            private readonly Func<T, T, int> comparer;

            public FunctionalComparer(Func<T, T, int> comparer)
            {
                this.comparer = comparer;
            }

            public int Compare(T x, T y)
            {
                // Two nulls compare equal and a lone null sorts first, so sorting [b, null, a] by
                // string order gives [null, a, b].
                if (x == null && y == null)
                {
                    return 0;
                }

                if (x == null)
                {
                    return -1;
                }

                if (y == null)
                {
                    return 1;
                }

                return comparer(x, y);
            }
        }
    }
}
