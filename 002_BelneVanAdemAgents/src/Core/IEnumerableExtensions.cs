/*
 * Extension helpers over sequences: NotNull strips nulls from reference or nullable value
 * sequences, one method splits items into runs whose order numbers climb by exactly one, and one
 * pairs neighbouring items. All are deferred, so selectors run only while the result is
 * enumerated, and enumerating twice walks the source twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoreLinq;

namespace BelneVan.Adem.Agents.Core
{
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// Given a list of objects, return a filtered list of non-null values.
        /// </summary>
        public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> sequence)
            where T : class =>
            sequence.Where(x => x is not null).Select(x => x!);

        /// <summary>
        /// Given a list of nullable objects, return a filtered list of non-null values.
        /// Will return an enumerable of the wrapped non-nullable type.
        /// </summary>
        public static IEnumerable<T> NotNull<T>(this IEnumerable<T?> sequence)
            where T : struct =>
            sequence.Where(x => x is not null).Select(x => x!.Value);

        /// <summary>
        /// Buffer all items in an enumerable that have consecutive order values.
        /// Will return each consecutive buffer as an array packaged in an enumerable.
        /// Actual order values Is not returned. Ordering must be ascending. Transient
        /// duplicates are not allowed: 1, 2, 3 is good, 1, 2, 2, 3 is not.
        ///
        /// Algorithm: a buffer is yielded every time an order number is found that is not previously-found-number+1.
        /// </summary>
        public static IEnumerable<T[]> BufferInLongestConsecutiveSequence<T>(this IEnumerable<T> sequence, Func<T, int> orderSelector)
        {
            // Null only before the first item, so the first item always opens a run; an empty
            // source yields nothing.
            int? last = null;
            var buffered = new List<T>();
            foreach (var item in sequence)
            {
                var current = orderSelector(item);
                if (last is null) // first item
                    buffered.Add(item);
                else if (current != last + 1) // skip number
                {
                    // A gap, repeat or step back ends the run: orders 1, 2, 3, 5, 6, 9 give
                    // [1,2,3], [5,6], [9], and 1, 2, 2, 3 gives [1,2], [2,3].
                    yield return buffered.ToArray();
                    buffered = new List<T> { item }; // reset
                }
                else // consecutive number
                    buffered.Add(item);

                // Comparisons are always against the immediately preceding item, not the start of
                // the run.
                last = current;
            }

            // Yield remaining items (if any) at end.
            if (buffered.Count > 0)
                yield return buffered.ToArray();
        }


        /// <summary>
        /// Given a set of items in an enumerable, split them into pairs containing an N and N+1 item.
        /// In case of an odd split, yields a pair with a zero-value at the end.
        /// </summary>
        // https://stackoverflow.com/a/8841399/763557
        public static IEnumerable<KeyValuePair<T, T>> BatchAsKeyValuePair<T>(this IEnumerable<T> sequence)
            where T : class =>
            sequence.Batch(2, subsequence =>
            {
                // MoreLinq's Batch hands over buckets of at most two items, the last one shorter
                // when the count is odd.
                var subarray = subsequence.ToArray();
                switch (subarray.Length)
                {
                    // For a, b, c the result is (a, b) then (c, null), since default of a
                    // reference type is null.
                    case 1: return KeyValuePair.Create(subarray[0], default(T)!);
                    case 2: return KeyValuePair.Create(subarray[0], subarray[1]);
                    default: throw new ArgumentException($"Unexpected element length {subarray.Length}.", nameof(sequence));
                }
            });
    }
}
