/*
 * Maintains a Range spanning the earliest and latest timestamp the selector yields for the items,
 * updated in each mutation override before the base change runs. Inserts widen it, replacements
 * and boundary removals rescan the other items through EvaluateRange, and clearing or removing the
 * last item sets it to null.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using BelneVan.Adem.Agents.Core;

namespace BelneVan.Adem.Agents.Collections.ObjectModel
{
    /// <summary>
    ///     A specialized ObservableCollection that tracks the time range
    ///     of its members based on their timestamps.
    /// </summary>
    public sealed class TimeSeriesObservableCollection<T> : ObservableCollection<T>
    {
        private DateTimeRange range;
        private readonly Func<T, DateTime> timestampSelector;

        /// <summary>
        /// Null while the collection is empty; otherwise it spans the smallest to the largest item
        /// timestamp.
        /// </summary>
        public DateTimeRange Range
        {
            get => range;
            private set
            {
                // Skipping an equal value keeps PropertyChanged from firing for an unchanged
                // range.
                if (range == value)
                {
                    return;
                }

                range = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Range)));
            }
        }

        public TimeSeriesObservableCollection(Func<T, DateTime> timestampSelector)
        {
            this.timestampSelector = timestampSelector;
        }

        public DateTime ToTimestamp(T item)
        {
            return timestampSelector(item);
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            Range = null;
        }

        protected override void InsertItem(int index, T item)
        {
            DateTime itemStamp = timestampSelector(item);
            if (Range == null)
            {
                Range = DateTimeRange.Create(itemStamp);
            }
            else
            {
                // Widens the bounds to cover the new stamp; a range of 10:00 to 11:00 plus an
                // insert at 09:30 becomes 09:30 to 11:00.
                Range = DateTimeRange.Create(
                    DateTimeEx.Min(itemStamp, Range.Start),
                    DateTimeEx.Max(itemStamp, Range.End));
            }
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {            
            // Count is read before the base removal, so a count of one means the collection
            // becomes empty.
            if (Count <= 1)
            {
                // this is either an empty collection already or it will be empty after now
                Range = null;
            }
            else if (Range != null)
            {
                var itemStamp = timestampSelector(this[index]);
                // Only a stamp on a bound can shrink the range, so interior removals keep it; the
                // rescan skips the index still present.
                if (itemStamp <= Range.Start || itemStamp >= Range.End)
                {
                    // removing this item will affect the limits, so need to reevaluate        
                    Range = EvaluateRange(i => i != index);
                }
            }
            base.RemoveItem(index);
        }

        protected override void SetItem(int index, T item)
        {
            DateTime itemStamp = timestampSelector(item);
            // got to reevaluate the range based on other items
            var otherItemsRange = EvaluateRange(i => i != index);
            if (otherItemsRange == null)
            {
                Range = DateTimeRange.Create(itemStamp);
            }
            else
            {
                Range = otherItemsRange.Union(itemStamp);
            }
            base.SetItem(index, item);
        }
        
        private DateTimeRange EvaluateRange(Func<int, bool> inclusionPredicate)
        {
            var min = DateTime.MaxValue;
            var max = DateTime.MinValue;
            
            for (int i = 0; i < Count; i++)
            {
                if (inclusionPredicate(i))
                {
                    DateTime itemStamp = timestampSelector(this[i]);
                    min = DateTimeEx.Min(itemStamp, min);
                    max = DateTimeEx.Max(itemStamp, max);
                }
            }

            // Both sentinels survive only when no index passed the predicate, which yields null.
            return min == DateTime.MaxValue && max == DateTime.MinValue ? null : DateTimeRange.Create(min, max);
        }
    }
}
