/*
 * Shared base for the app's view models, adding logging around the CDE.MVVM base class and helpers
 * that run code on the WPF UI thread. Each instance writes through its own Logger field and tags
 * messages with the runtime type's name, so log entries show which view model wrote them. The
 * three UI-thread helpers follow one pattern. Each rejects a null delegate and runs the delegate
 * at once when already on the dispatcher thread. Otherwise it hands the delegate to
 * Application.Current.Dispatcher, and anything that fails is logged, then rethrown.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CDE.MVVM.Navigation;
using Logging;

namespace Visualization.App.ViewModel
{
    /// <summary>
    /// The base class for all view models.
    /// </summary>
    public abstract class BaseViewModel : CDE.MVVM.BaseViewModel
    {
        #region Fields

        /// <summary>
        /// Field initialisers run before the base constructor, so Logger is already set for any
        /// override that the base constructor calls.
        /// </summary>
        protected readonly log4net.ILog Logger = Logging.Logger.Default();

        #endregion Fields

        #region Constructors

        /// <inheritdoc />
        protected BaseViewModel()
        {
        }

        /// <inheritdoc />
        protected BaseViewModel(IDialogController dialogController, INavigationController navigationController, IBusyController busyController)
            : base(dialogController, navigationController, busyController)
        {
        }

        #endregion Constructors
        
        /// <inheritdoc />
        public override Task HandleErrorAsync(Exception ex)
        {
            // Logs before delegating, so the error is recorded even if the base handling throws.
            Logger.Error($"[{GetType().Name}.HandleErrorAsync] An exception occurred.", ex);

            return base.HandleErrorAsync(ex);
        }

        /// <summary>
        /// Log on the OnResume method.
        /// </summary>
        /// <param name="additionalInfo"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void LogOnResume(string additionalInfo = "")
        {
            // Tagged OnResumeAsync so that a derived view model can call it from that override;
            // the extra text defaults to empty.
            Logger.Debug($"[{this.GetType().Name}.OnResumeAsync] {additionalInfo}");
        }

        /// <summary>
        /// Log on the OnSuspend method.
        /// </summary>
        /// <param name="additionalInfo"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void LogOnSuspend(string additionalInfo = "")
        {
            // Works like LogOnResume, tagged OnSuspendAsync.
            Logger.Debug($"[{this.GetType().Name}.OnSuspendAsync] {additionalInfo}");
        }

        /// <summary>
        /// Executes an <paramref name="action"/> on the UI thread synchronously.
        ///
        /// This method can be invoked from background threads.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="priority">The priority with which to execute the action. Default is <see cref="DispatcherPriority.Normal"/>.</param>
        /// <exception cref="ArgumentNullException">If the <paramref name="action"/> is null.</exception>
        /// <exception cref="Exception">If execution on the UI thread can't be achieved.</exception>
        protected void ExecuteOnUiThread(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            // The argument check sits outside the try, so a null action is logged once and not
            // logged again by the catch below.
            if (action == null)
            {
                Logger.Error($"[{GetType().Name}.ExecuteOnUiThread] Passed null action as argument.");
                throw new ArgumentNullException(nameof(action), "Cannot execute a null action!");
            }

            try
            {
                // On the UI thread the action runs directly, and priority is ignored.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    action.Invoke();
                }
                else
                {
                    // Blocks the calling thread until the UI thread has run the action. An
                    // exception from the action is rethrown here and reaches the catch.
                    Application.Current.Dispatcher.Invoke(action, priority);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{GetType().Name}.ExecuteOnUiThread] Execution on UI thread failed.", ex);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Executes an <paramref name="action"/> on the UI thread asynchronously.
        ///
        /// This method can be invoked from background threads.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="priority">The priority with which to execute the action. Default is <see cref="DispatcherPriority.Normal"/>.</param>
        /// <exception cref="ArgumentNullException">If the <paramref name="action"/> is null.</exception>
        /// <exception cref="Exception">If execution on the UI thread can't be achieved.</exception>
        protected async Task ExecuteOnUiThreadAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            // In an async method this exception is stored in the returned Task, so callers see it
            // only when they await.
            if (action == null)
            {
                Logger.Error($"[{GetType().Name}.ExecuteOnUiThreadAsync] Passed null action as argument.");
                throw new ArgumentNullException(nameof(action), "Cannot execute a null action!");
            }

            try
            {
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    // On the UI thread the action runs before the method returns, so the returned
                    // Task is already complete.
                    action.Invoke();
                }
                else
                {
                    // Queues the action at the given priority and releases the caller until the
                    // action has run; awaiting surfaces any exception the action throws.
                    await Application.Current.Dispatcher.InvokeAsync(action, priority);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"[{GetType().Name}.ExecuteOnUiThreadAsync] Execution on UI thread failed.", ex);
                throw;
            }
        }

        /// <summary>
        /// Executes a <paramref name="func"/> on the UI thread asynchronously.
        ///
        /// This method can be invoked from background threads.
        /// </summary>
        /// <param name="func">The function to execute.</param>
        /// <param name="priority">The priority with which to execute the function. Default is <see cref="DispatcherPriority.Normal"/>.</param>
        /// <exception cref="ArgumentNullException">If the <paramref name="func"/> is null.</exception>
        /// <exception cref="Exception">If execution on the UI thread can't be achieved.</exception>
        protected async Task<T> ExecuteOnUiThreadAsync<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            if (func == null)
            {
                Logger.Error($"[{GetType().Name}.ExecuteOnUiThreadAsync] Passed null function as argument.");
                throw new ArgumentNullException(nameof(func), "Cannot execute a null function!");
            }

            try
            {
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    return func.Invoke();
                }

                // The awaited DispatcherOperation yields the function's return value.
                return await Application.Current.Dispatcher.InvokeAsync(func, priority);
            }
            catch (Exception ex)
            {
                Logger.Error($"[{GetType().Name}.ExecuteOnUiThreadAsync] Execution on UI thread failed.", ex);
                throw;
            }
        }
    }
}
