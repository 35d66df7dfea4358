/*
 * Shows dialog view models as DialogWindow instances and reports errors through a crash dialog.
 * OnShowDialogAsync attaches a fresh TaskCompletionSource to the dialog and builds the window on
 * the UI thread. It then registers blocking dialogs for background dimming, shows the window until
 * that completion task finishes and returns its result. Dimming is reference counted through a
 * shared list guarded by one lock, so the main window stays dim until the last dimming dialog
 * closes. OnShowExceptionAsync reuses OnShowDialogAsync for the crash dialog and falls back to a
 * message box if that throws.
 */
using CDE.MVVM;
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Logging;
using Visualization.App.Model.Common.Exceptions;
using Visualization.App.Model.Common.Localization;
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.View.Dialog
{
    /// <summary>
    /// Handles <see cref="CDE.MVVM.Navigation.IDialog"/> instances (more specific <see cref="IWindowDialog"/> instances) as a <see cref="DialogWindow"/>. <para />
    /// This class is instantiated by the <see cref="MainWindow"/> and set via MVVMLight's IoC container.
    /// </summary>
    /// <seealso cref="IDialogHandler" />
    internal class DialogHandler : IDialogHandler, IErrorHandler
    {
        /// <summary>
        /// The owner receives the DarkenBackground calls; if it is null, dimming requests are still
        /// counted but nothing is dimmed.
        /// </summary>
        public DialogHandler(IDialogOwner dialogOwner)
        {
            _DialogOwner = dialogOwner;
            _DarkBackgroundDialogs = new List<IDialog>();
        }

        #region IDialogHandler impl

        /// <summary>
        /// Returns the value the dialog puts into its Completion, not the window's own bool result;
        /// any failure is logged, faulted into the completion and rethrown to the caller.
        /// </summary>
        public async Task<DialogResult> OnShowDialogAsync(IDialog dialog)
        {
            _Logger.Debug($"[OnShowDialogAsync] Type={dialog?.GetType().Name}");

            if (dialog == null)
            {
                throw new ArgumentNullException(nameof(dialog));
            }

            PerformDialogTypeChecks(dialog);

            var completion = new TaskCompletionSource<DialogResult>();

            // Replaces any completion the dialog already had; the dialog ends itself by completing
            // this source, and the window waits on the same task below.
            dialog.Completion = completion;

            // Create the dialog window instance
            var dialogWindow = await CreateDialogWindowAsync(dialog).ConfigureAwait(true);

            // Read the minimum show duration
            int minShowDuration = 750;
            // Dialogs that are not IWindowDialog keep these defaults: a 750 ms minimum display, no
            // minimizing and no dimming.
            bool allowMinimize = false;
            if (dialog is IWindowDialog windowDialog)
            {
                // Whole milliseconds, e.g. the 750 ms default gives 750 and TimeSpan.Zero gives 0;
                // Convert.ToInt32 rounds fractional values and throws OverflowException above
                // int.MaxValue milliseconds.
                minShowDuration = Convert.ToInt32(windowDialog.MinimumVisibleTimeSpan.TotalMilliseconds);
                allowMinimize = windowDialog.AllowMinimize;

                bool doDarkenBackground = windowDialog.DoDarkenBackground;
                // A minimizable dialog is modeless, so dimming the main window behind it is
                // skipped even when requested.
                if (allowMinimize && doDarkenBackground)
                {
                    _Logger.Debug($"[OnShowDialogAsync] Type={dialog?.GetType().Name}; The background darkening request is ignored for modeless dialogs.");
                }
                else if (doDarkenBackground)
                {
                    lock (_DarkBackgroundDialogsLock)
                    {
                        // With two nested blocking dialogs, the first add makes the count 1 and
                        // dims, and the second makes it 2 and changes nothing; dimming ends only
                        // after both are removed in the finally block.
                        _DarkBackgroundDialogs.Add(dialog);

                        // Called while the lock is held; the lock is re-entrant on the same
                        // thread, so the nested lock in UpdateBackgroundDarkening does not block.
                        UpdateBackgroundDarkening();
                    }
                }
            }

            try
            {
                if (dialogWindow == null)
                {
                    throw new NullReferenceException("Failed to create dialog window instance! Cannot show dialog.");
                }

                // If the dialog window blocks the thread, we need to be sure that the code after is being called immediately after the task completed. <para />
                // We have to perform the window display from the UI thread.
                bool? windowDialogResult = null;
                DialogResult result;
                // View models deriving from BaseViewModel get OnResumeAsync before the window is
                // shown and OnSuspendAsync after a result exists.
                if (dialog is BaseViewModel mvvmDialog)
                {
                    // First, resume the state
                    await ExecuteOnUiThreadAsync(async () =>
                    {
                        await mvvmDialog.OnResumeAsync().ConfigureAwait(true);

                        // Then, display the dialog and wait until it is closed
                        windowDialogResult = dialogWindow.ShowDialogUntilTaskCompletion(completion.Task, minShowDuration, allowMinimize);
                    }).ConfigureAwait(true);

                    // Execute the result of the dialog inside the current thread
                    result = await completion.Task.ConfigureAwait(true);

                    // After the dialog result has been set, check for new commands which may have occurred.
                    await ExecuteOnUiThreadAsync(async () =>
                    {
                        await mvvmDialog.OnSuspendAsync().ConfigureAwait(true);
                    }).ConfigureAwait(true);
                }
                else
                {
                    await ExecuteOnUiThreadAsync(() =>
                    {
                        windowDialogResult = dialogWindow.ShowDialogUntilTaskCompletion(completion.Task, minShowDuration, allowMinimize);

                    }).ConfigureAwait(true);

                    // Execute the result of the dialog inside the current thread
                    result = await completion.Task.ConfigureAwait(true);
                }

                _Logger.Debug($"[{nameof(OnShowDialogAsync)}] Type={dialog.GetType().Name}, Result={result}, WindowResult={windowDialogResult}");

                return result;
            }
            catch (Exception ex)
            {
                // add the exception to the task and log it.
                _Logger.Error("[OnShowDialogAsync] Failed to show dialog.", ex);
                // Faults the completion, so other code awaiting the dialog's Completion sees the
                // exception instead of waiting forever.
                completion.TrySetException(ex);
                completion.TrySetResult(DialogResult.Failed);

                // Rethrowing lets OnShowExceptionAsync notice the failure and switch to its
                // message box.
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so a dimming entry never outlives its dialog.
                lock (_DarkBackgroundDialogsLock)
                {
                    // Remove returns false for dialogs that were never added (modeless or
                    // non-dimming ones), so the dimming state is only recomputed when the count
                    // really changed.
                    if (_DarkBackgroundDialogs.Remove(dialog))
                    {
                        UpdateBackgroundDarkening();
                    }
                }
            }
        }

        /// <summary>
        /// Returns a window that is not shown yet; WPF windows must be created on the dispatcher
        /// thread, which is why creation is marshalled there.
        /// </summary>
        private async Task<DialogWindow> CreateDialogWindowAsync(IDialog dialog)
        {
            DialogWindow dialogWindow = null;

            string windowTitle = string.Empty;
            bool isModeless = false;
            if (dialog is IWindowDialog windowDialog)
            {
                windowTitle = windowDialog.WindowTitle;
                // AllowMinimize doubles as the modeless flag; DialogWindow then drops its owner
                // after the first activation.
                isModeless = windowDialog.AllowMinimize;
            }

            // Set default title
            if (string.IsNullOrWhiteSpace(windowTitle))
            {
                // Null, empty or whitespace-only titles fall back to the localized application
                // title.
                windowTitle = ViewLocalizationManager.Instance.APP_TITLE;
            }

            // Create window on UI thread
            await ExecuteOnUiThreadAsync(() =>
            {
                // Create window
                dialogWindow = new DialogWindow(dialog, Application.Current.MainWindow, isModeless)
                {
                    ShowActivated = true,
                    ShowInTaskbar = true,
                    Topmost = false,
                    Title = windowTitle,
                };
            }).ConfigureAwait(true);

            return dialogWindow;
        }

        private void PerformDialogTypeChecks(IDialog dialog)
        {
            if (dialog == null)
            {
                throw new ArgumentNullException(nameof(dialog));
            }

            if (!(dialog is CDE.MVVM.BaseViewModel))
            {
                _Logger.Error($"Dialog does not inherit from CDE.MVVM.BaseViewModel! OnResumeAsync()/OnSuspendAsync() will not be called.");
            }

            if (!(dialog is IWindowDialog))
            {
                _Logger.Warn($"Dialog does not implement IWindowDialog!");
            }

            if (!(dialog is AbstractDialogViewModel))
            {
                _Logger.Warn($"Dialog does not inherit from {nameof(AbstractDialogViewModel)}. Consider changing the class base type.");
            }
        }

        /// <summary>
        /// Logs the exception, then shows it as a GenericDialogViewModel through the normal dialog
        /// path, so it gets the same minimum display time and dimming as other dialogs.
        /// </summary>
        public async Task OnShowExceptionAsync(Exception ex)
        {
            _Logger.Error($"[MainViewModel.OnShowExceptionAsync]: An exception occurred.", ex);

            GenericDialogViewModel dialogViewModel;

            // Inform user
            if (ex is WrappedUnhandledException wrappedException)
            {
                // A WrappedUnhandledException already carries its name, message and details as
                // separate values, which go straight into the crash dialog.
                dialogViewModel = new GenericDialogViewModel(
                    ViewLocalizationManager.Instance.TXT_DIAG_APP_CRASH,
                    ViewLocalizationManager.Instance.TXT_DIAG_APP_CRASH_MSG,
                    wrappedException.ExceptionName,
                    wrappedException.ExceptionMessage,
                    wrappedException.ExceptionDetails);
            }
            else
            {
                // Any other exception is turned into a dialog by the view model's own builder.
                dialogViewModel = GenericDialogViewModel.FromUnhandledException(ex).Build();
            }

            try
            {
                await OnShowDialogAsync(dialogViewModel).ConfigureAwait(true);
            }
            catch (Exception ex2)
            {
                _Logger.Fatal("Failed to show error dialog. Fallback to message box.", ex2);

                // The fallback shows the original exception's message, not the message of the
                // error that broke the dialog.
                var owner = Application.Current.MainWindow;

                // Without a main window the box is shown unowned; otherwise it is owned by, and
                // modal to, the main window.
                if (owner == null)
                {
                    MessageBox.Show(ex?.Message, ViewLocalizationManager.Instance.TXT_DIAG_UNHANDLED_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    MessageBox.Show(owner, ex?.Message, ViewLocalizationManager.Instance.TXT_DIAG_UNHANDLED_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        #endregion IDialogHandler impl

        #region Private members

        private readonly ILog _Logger = Logger.Default();

        private readonly object _DarkBackgroundDialogsLock = new object();

        private readonly IDialogOwner _DialogOwner;

        /// <summary>
        /// One entry per open blocking dialog that asked for dimming; the entry count decides
        /// whether the main window is dimmed.
        /// </summary>
        private readonly List<IDialog> _DarkBackgroundDialogs;
        /// <summary>
        /// Last state sent to the owner, so DarkenBackground is only called when the count changes
        /// between zero and non-zero.
        /// </summary>
        private bool _IsDarkened;

        /// <summary>
        /// Acts only on transitions: a count going from 0 to 1 dims, a count returning to 0 clears,
        /// and changes such as 2 to 3 send nothing.
        /// </summary>
        private void UpdateBackgroundDarkening()
        {
            // Get the dialog count
            int darkenedLayerCount;
            lock (_DarkBackgroundDialogsLock)
            {
                darkenedLayerCount = _DarkBackgroundDialogs.Count;
            }

            if (_IsDarkened && darkenedLayerCount == 0)
            {
                // Switch back to normal
                _DialogOwner?.DarkenBackground(false);
                _IsDarkened = false;
            }
            else if (!_IsDarkened && darkenedLayerCount != 0)
            {
                // Darken the background of the main window
                _DialogOwner?.DarkenBackground(true);
                _IsDarkened = true;
            }
        }

        #endregion Private members

        #region IErrorHandler impl

        /// <summary>
        /// Handles an <see cref="Exception" /> which has occured while using a <see cref="T:IAsyncCommand" />.
        /// </summary>
        /// <param name="ex">The <see cref="Exception" />.</param>
        public async Task HandleErrorAsync(Exception ex)
        {
            // The controller is resolved from SimpleIoc at call time, so an IDialogController must
            // be registered before the first command error.
            _Logger.Error("[DialogHandler.HandleErrorAsync]", ex);

            // Inform user
            await SimpleIoc.Default.GetInstance<IDialogController>().ShowExceptionAsync(ex).ConfigureAwait(true);
        }

        #endregion IErrorHandler impl

        #region Utility

        /// <summary>
        /// Executes the passed action on the UI thread.
        /// </summary>
        /// <param name="action">The action which should be executed.</param>
        /// <returns>A task which is completed the instant the action has been executed.</returns>
        /// <exception cref="System.ArgumentNullException">action;Cannot execute a null action!</exception>
        protected async Task ExecuteOnUiThreadAsync(Action action)
        {
            if (action == null)
            {
                _Logger.Error($"[{GetType().Name}.ExecuteOnUiThreadAsync] Passed null action as argument.");
                throw new ArgumentNullException(nameof(action), "Cannot execute a null action!");
            }

            try
            {
                // On the UI thread the action runs inline; going through InvokeAsync from the UI
                // thread would queue it behind the current work instead.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    action();
                }
                else
                {
                    // Send is the highest dispatcher priority, so the action runs ahead of queued
                    // work; awaiting the operation rethrows any exception raised inside the
                    // action.
                    await Application.Current.Dispatcher.InvokeAsync(action, DispatcherPriority.Send);
                }
            }
            catch (Exception ex)
            {
                _Logger.Error($"[{GetType().Name}.ExecuteOnUiThreadAsync] Execution on UI thread failed.", ex);
                throw;
            }
        }

        /// <summary>
        /// Executes the passed asynchronous function on the UI thread and awaits its completion.
        /// Async lambdas bind to this overload rather than to the Action one, so the resume and
        /// suspend calls in OnShowDialogAsync are awaited and their exceptions reach its catch.
        /// </summary>
        private async Task ExecuteOnUiThreadAsync(Func<Task> func)
        {
            if (Application.Current.Dispatcher.CheckAccess())
            {
                await func().ConfigureAwait(true);
            }
            else
            {
                await Application.Current.Dispatcher.InvokeAsync(func, DispatcherPriority.Send).Task.Unwrap().ConfigureAwait(true);
            }
        }

        #endregion Utility
    }
}
