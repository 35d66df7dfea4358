namespace Visualization.App.ViewModel.Helper
{
    /// <summary>
    /// Pairs a value with its display text so a list or combo box shows the text via ToString while
    /// Get returns the value.
    /// </summary>
    class LocalizedItem<T>
    {
        private readonly T _Item;
        private readonly string _Text;

        /// <summary>
        /// item = enum/arbitrary type
        /// localizedName = name of item according to current language
        /// </summary>
        /// <param name="item"></param>
        /// <param name="localizedName"></param>
        public LocalizedItem(T item, string localizedName)
        {
            _Item = item;
            _Text = localizedName;
        }

        public override string ToString() => _Text;

        public T Get() => _Item;
    }
}
