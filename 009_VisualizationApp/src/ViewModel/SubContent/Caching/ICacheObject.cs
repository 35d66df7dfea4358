using Common.Timer;

namespace Visualization.App.ViewModel.SubContent.Caching
{
    /// <summary>
    /// A cached sub content view model with the timer that expires it.
    /// </summary>
    internal interface ICacheObject
    {
        TabSubContentViewModel ViewModel { get; set; }

        TimerWithArgument Timer { get; set; }

        bool DoKeepAlive { get; set; }

        object SyncRoot { get; }
    }
}
