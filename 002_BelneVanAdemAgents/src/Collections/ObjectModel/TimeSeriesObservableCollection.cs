/*
 * Removes every item whose timestamp, taken via ToTimestamp, falls outside the range, and returns
 * the number removed.
 */
using BelneVan.Adem.Agents.Core;

namespace BelneVan.Adem.Agents.Collections.ObjectModel;

public static class TimeSeriesObservableCollection
{
    public static int Trim<T>(TimeSeriesObservableCollection<T> collection, DateTimeRange range)
    {
        int removed = 0;
        int index = 0;

        while (index < collection.Count)
        {
            var item = collection[index];

            // The index advances only when an item is kept, because RemoveAt shifts the next item
            // into the current slot.
            if (!range.Contains(collection.ToTimestamp(item)))
            {
                collection.RemoveAt(index);
                removed++;
            }
            else
            {
                index++;
            }
        }

        return removed;
    }
}
