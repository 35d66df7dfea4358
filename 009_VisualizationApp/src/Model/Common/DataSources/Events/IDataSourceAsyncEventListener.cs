using System.Threading.Tasks;

namespace Visualization.App.Model.Common.DataSources.Events
{
    /// <summary>
    /// Receives the data source manager's events; the manager awaits each listener in turn.
    /// </summary>
    internal interface IDataSourceAsyncEventListener
    {
        Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs);

        /// <summary>
        /// A listener that refuses the removal sets <see cref="DataSourceRemoveRequestedEventArgs.IsCanceled"/>.
        /// </summary>
        Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs);

        Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs);
    }

    /// <summary>
    /// A listener that accepts every event; derived classes override what they handle.
    /// </summary>
    internal abstract class DataSourceAsyncEventListenerAdapter : IDataSourceAsyncEventListener
    {
        public virtual Task<bool> OnDataSourceAddedAsync(DataSourceAddedEventArgs eventArgs) => Task.FromResult(true);

        public virtual Task OnDataSourceRemoveRequestAsync(DataSourceRemoveRequestedEventArgs eventArgs) => Task.CompletedTask;

        public virtual Task OnDataSourceRemoveAsync(DataSourceRemoveEventArgs eventArgs) => Task.CompletedTask;
    }
}
