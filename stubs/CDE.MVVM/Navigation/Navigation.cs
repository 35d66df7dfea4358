// Stand-in for the maker's MVVM framework: navigation between states through the registered navigation handler.
using System;
using System.Threading.Tasks;

namespace CDE.MVVM.Navigation
{
    public interface INavigationState
    {
        /// <summary>
        /// Asked on the current state before it is left; false keeps it.
        /// </summary>
        Task<bool> HandleNavigateAsync(INavigationState destination);
    }

    /// <summary>
    /// The state that ends the application.
    /// </summary>
    public class ShutdownNavigationState : INavigationState
    {
        public Task<bool> HandleNavigateAsync(INavigationState destination)
        {
            return Task.FromResult(false);
        }
    }

    public interface INavigationHandler
    {
        Task OnNavigateAsync(INavigationState destination);

        Task<int?> OnShutdownAsync();
    }

    public interface INavigationController : IDisposable
    {
        INavigationHandler Handler { get; set; }

        INavigationState CurrentState { get; }

        /// <summary>
        /// The exit code that the handler's shutdown returned on the last shutdown navigation.
        /// </summary>
        int? ShutdownExitCode { get; }

        /// <summary>
        /// Leaves the current state for <paramref name="destination"/> if the current state allows it; a
        /// <see cref="ShutdownNavigationState"/> shuts the handler down first. Returns whether it navigated.
        /// </summary>
        Task<bool> NavigateAsync(INavigationState destination);
    }

    public class NavigationController : INavigationController
    {
        public INavigationHandler Handler { get; set; }

        public INavigationState CurrentState { get; private set; }

        public int? ShutdownExitCode { get; private set; }

        public async Task<bool> NavigateAsync(INavigationState destination)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            var handler = Handler ?? throw new InvalidOperationException("No navigation handler is set.");
            if (CurrentState != null && !await CurrentState.HandleNavigateAsync(destination).ConfigureAwait(true))
            {
                return false;
            }

            if (destination is ShutdownNavigationState)
            {
                ShutdownExitCode = await handler.OnShutdownAsync().ConfigureAwait(true);
            }

            await handler.OnNavigateAsync(destination).ConfigureAwait(true);
            CurrentState = destination;
            return true;
        }

        public void Dispose()
        {
            Handler = null;
            CurrentState = null;
        }
    }
}
