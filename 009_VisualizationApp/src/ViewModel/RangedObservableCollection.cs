using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Visualization.App.ViewModel
{
    /// <summary>
    /// An observable collection whose content can be replaced with one change notification.
    /// </summary>
    internal class RangedObservableCollection<T> : ObservableCollection<T>
    {
        /// <summary>
        /// Replaces all items by <paramref name="items"/> and raises a single reset.
        /// </summary>
        public void ReplaceRange(IEnumerable<T> items)
        {
            CheckReentrancy();
            Items.Clear();
            foreach (T item in items)
            {
                Items.Add(item);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
