/*
 * Wraps one cached view model of type T with a timer, a keep-alive flag and a lock object, and
 * exposes it untyped through ICacheObject.
 */
namespace Visualization.App.ViewModel.SubContent.Caching
{
    using Common.Timer;

    /// <summary>
    /// Defines a type safe cached view model object
    /// </summary>
    /// <typeparam name="T">TabSubContentViewModel</typeparam>
    internal class CacheObject<T> : ICacheObject
        where T : TabSubContentViewModel
    {
        public T ViewModel { get; set; }

        TabSubContentViewModel ICacheObject.ViewModel
        {
            get => ViewModel;
            // The cast throws InvalidCastException when the value is not a T, while null passes
            // through.
            set => ViewModel = (T)value;
        }

        public TimerWithArgument Timer { get; set; }

        public bool DoKeepAlive { get; set; }

        public object SyncRoot { get; } = new object();
    }
}
