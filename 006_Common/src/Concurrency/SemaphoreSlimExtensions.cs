/*
 * Turns entering a SemaphoreSlim into an IDisposable, so a using block releases it on exit, for
 * both blocking and asynchronous waits. Each extension method creates an
 * AutoReleaseSemaphoreWrapper, waits on the semaphore and only then returns the wrapper. Disposing
 * the wrapper calls Release once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Concurrency
{
    /// <summary>
    /// Every Dispose call releases, so each handle must be disposed exactly once.
    /// </summary>
    internal class AutoReleaseSemaphoreWrapper : IDisposable
    {
        private readonly SemaphoreSlim _Semaphore;

        public AutoReleaseSemaphoreWrapper(SemaphoreSlim semaphore)
        {
            _Semaphore = semaphore;
        }

        public void Dispose()
        {
            _Semaphore.Release();
        }
    }

    public static class SemaphoreSlimExtensions
    {
        /// <summary>
        /// Wait on the <paramref name="semaphore"/> until it can be entered, which can be disposed using the "using" statement.
        /// </summary>
        public static IDisposable LockSync(this SemaphoreSlim semaphore)
        {
            if (semaphore == null)
            {
                throw new ArgumentNullException(nameof(semaphore));
            }

            var wrapper = new AutoReleaseSemaphoreWrapper(semaphore);
            // If Wait throws, the wrapper is never returned, so nothing releases a semaphore that
            // was never entered.
            semaphore.Wait();
            return wrapper;
        }

        /// <summary>
        /// Asynchronously wait to enter the <paramref name="semaphore"/>, which can be disposed using the "using" statement.
        /// </summary>
        public static async Task<IDisposable> LockAsync(this SemaphoreSlim semaphore)
        {
            if (semaphore == null)
            {
                throw new ArgumentNullException(nameof(semaphore));
            }

            var wrapper = new AutoReleaseSemaphoreWrapper(semaphore);
            // ConfigureAwait(true) resumes on the captured synchronization context, so the
            // caller's using block continues on that context.
            await semaphore.WaitAsync().ConfigureAwait(true);
            return wrapper;
        }
    }
}
