// Stand-in for the maker's MVVM framework: busy mode, counted, entered and left through the registered busy handler.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CDE.MVVM.Navigation
{
    public interface IBusyHandler
    {
        void EnterBusyMode();

        void LeaveBusyMode();
    }

    public interface IBusyController
    {
        IBusyHandler Handler { get; set; }

        /// <summary>
        /// Enters busy mode until the returned handle is disposed; nested calls leave it with the last handle.
        /// </summary>
        Task<IDisposable> EnterBusyModeAsync();
    }

    public class BusyController : IBusyController
    {
        private readonly object _Lock = new object();
        private int _Count;

        public IBusyHandler Handler { get; set; }

        public Task<IDisposable> EnterBusyModeAsync()
        {
            lock (_Lock)
            {
                if (_Count++ == 0)
                {
                    Handler?.EnterBusyMode();
                }
            }

            return Task.FromResult<IDisposable>(new BusyHandle(this));
        }

        private void Leave()
        {
            lock (_Lock)
            {
                if (--_Count == 0)
                {
                    Handler?.LeaveBusyMode();
                }
            }
        }

        private sealed class BusyHandle : IDisposable
        {
            private BusyController _Owner;

            public BusyHandle(BusyController owner)
            {
                _Owner = owner;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _Owner, null)?.Leave();
            }
        }
    }
}
