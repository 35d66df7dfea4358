/*
 * Returns a new ObservableCollection of the items that don't match predicate and leaves the passed
 * collection unchanged. Any item equal to a matched item is dropped too.
 */
namespace Common.Util {
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;



    public static class ObservableCollectionExtension {
        [Obsolete("Seems not to be used.")]
        public static ObservableCollection<T> RemoveAll<T>(this ObservableCollection<T> collection, Func<T, bool> predicate) {
            var remainingItems = collection.ToList();
            var itemsToRemove = collection.Where(predicate).ToList();

            remainingItems.RemoveAll(i => itemsToRemove.Contains(i));
            collection = new ObservableCollection<T>(remainingItems);

            return collection;
        }
    }
}
