/*
 * Adds a batch of items to an observable collection with a single Reset notification instead of
 * one per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace CalvoVia.Helpers
{
    // an ObservableCollection that adds many items with one change notification
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                // Writing to the inner Items list raises no per-item events; the Count, Item[] and
                // Reset notifications follow once, even when items was empty.
                Items.Add(item);
            }
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
