/*
 * Tracks background task handles and makes one of them at a time the main task whose progress is
 * forwarded. A handle is subscribed for its lifecycle and notification events as soon as it is
 * observed, and those events are relayed unchanged. Running handles join a FIFO queue, either
 * right away or when they raise their started event. Only the main handle also has its progress
 * event attached, so OnProgressChanged reports that task alone. On every observe, start or
 * dispose, SetNextHandleIfNecessary moves to the next queued handle that is not disposed, but only
 * once the current handle has stopped running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Visualization.App.Model.Common.ImportExport;
using static Visualization.App.Model.Common.Progress.Notification;

namespace Visualization.App.Model.Common.Progress
{
    class BackgroundTaskProgressReporter : IBackgroundTaskProgressReporter
    {
        public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;
        public event EventHandler<BackgroundTaskProgressHandle> OnMainProgressHandleChanged;
        public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskStarted;
        public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFailed;
        public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskCancelled;
        public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFinished;
        public event EventHandler<Notification> OnShowNotification;

        /// <summary>
        /// Handles waiting to become the main handle, in arrival order; it may hold disposed
        /// handles, which are skipped when dequeued.
        /// </summary>
        private readonly Queue<BackgroundTaskProgressHandle> _RunningTaskHandles = new Queue<BackgroundTaskProgressHandle>();
        private readonly object _RunningTaskHandlesLock = new object();
        /// <summary>
        /// Where both locks are needed, _RunningTaskHandlesLock is taken first and this one inside
        /// it; keep that order to avoid deadlocks.
        /// </summary>
        private readonly object _CurrentProcessedHandleLock = new object();
        /// <summary>
        /// Null until the first handle runs; it stays set after the queue empties, with its events
        /// detached.
        /// </summary>
        private BackgroundTaskProgressHandle _CurrentProcessedHandle = null;

        /// <summary>
        /// A handle that is not running yet is only subscribed here and is queued later, by
        /// OnHandleBackgroundTaskStarted.
        /// </summary>
        public void ObserveHandle(BackgroundTaskProgressHandle handle)
        {
            SubscribeToHandleEvents(handle, true);

            if (!handle.IsRunning)
                return;

            lock (_RunningTaskHandlesLock)
            {
                _RunningTaskHandles.Enqueue(handle);
            }

            SetNextHandleIfNecessary();
        }

        public void PushSnackbarNotification(string message)
        {
            var newNotification = new Notification(null, message, Notification.Type.Snackbar);
            OnShowNotification?.Invoke(this, newNotification);
        }

        /// <summary>
        /// Subscribing leaves out OnProgressChanged, which only the main handle gets, while
        /// unsubscribing also removes it, so one call fully detaches a former main handle.
        /// </summary>
        private void SubscribeToHandleEvents(BackgroundTaskProgressHandle handle, bool doSubscribe)
        {
            if (handle == null)
                return;

            if (doSubscribe)
            {
                handle.OnBackgroundTaskStarted += OnHandleBackgroundTaskStarted;
                handle.OnBackgroundTaskFailed += OnHandleBackgroundTaskFailed;
                handle.OnBackgroundTaskCancelled += OnHandleBackgroundTaskCancelled;
                handle.OnBackgroundTaskFinished += OnHandleBackgroundTaskFinished;
                handle.OnBackgroundTaskHandleDispose += OnHandleBackgroundTaskHandleDispose;
                handle.OnShowNotification += OnHandleShowNotification;
            }
            else
            {
                handle.OnBackgroundTaskStarted -= OnHandleBackgroundTaskStarted;
                handle.OnBackgroundTaskFailed -= OnHandleBackgroundTaskFailed;
                handle.OnBackgroundTaskCancelled -= OnHandleBackgroundTaskCancelled;
                handle.OnBackgroundTaskFinished -= OnHandleBackgroundTaskFinished;
                handle.OnProgressChanged -= OnHandleProgressChanged;
                handle.OnBackgroundTaskHandleDispose -= OnHandleBackgroundTaskHandleDispose;
                handle.OnShowNotification -= OnHandleShowNotification;
            }
        }

        private void OnHandleShowNotification(object sender, Notification e) 
        {
            OnShowNotification?.Invoke(sender, e);
        }

        private void OnHandleBackgroundTaskStarted(object sender, BackgroundTaskProgressHandle e)
        {
            OnBackgroundTaskStarted?.Invoke(sender, e);

            lock (_RunningTaskHandlesLock)
            {
                _RunningTaskHandles.Enqueue(e);
            }

            SetNextHandleIfNecessary();
        }

        private void OnHandleProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            OnProgressChanged?.Invoke(sender, e);
        }

        private void OnHandleBackgroundTaskFinished(object sender, BackgroundTaskProgressHandle e)
        {
            OnBackgroundTaskFinished?.Invoke(sender, e);
        }

        private void OnHandleBackgroundTaskCancelled(object sender, BackgroundTaskProgressHandle e)
        {
            OnBackgroundTaskCancelled?.Invoke(sender, e);
        }

        private void OnHandleBackgroundTaskFailed(object sender, BackgroundTaskProgressHandle e)
        {
            OnBackgroundTaskFailed?.Invoke(sender, e);
        }

        /// <summary>
        /// Disposal drives the switch: with A as the main handle and B queued, disposing A makes B
        /// the main handle if A no longer runs. Only the dispose handler is removed here; the other
        /// handlers stay attached unless the handle is detached as a former main handle.
        /// </summary>
        private void OnHandleBackgroundTaskHandleDispose(object sender, BackgroundTaskProgressHandle e)
        {
            e.OnBackgroundTaskHandleDispose -= OnHandleBackgroundTaskHandleDispose;
            SetNextHandleIfNecessary();
        }

        /// <summary>
        /// Returns at once while the main handle still runs; otherwise it dequeues until it finds a
        /// handle that is not disposed. Listeners are invoked while the locks are held.
        /// </summary>
        private void SetNextHandleIfNecessary()
        {
            var retry = false;
            do
            {
                lock (_CurrentProcessedHandleLock)
                {
                    if (_CurrentProcessedHandle != null && _CurrentProcessedHandle.IsRunning)
                        return;
                }

                lock (_RunningTaskHandlesLock)
                {
                    BackgroundTaskProgressHandle maybeNextProgressHandle = null;

                    while (maybeNextProgressHandle == null)
                    {
                        if (!_RunningTaskHandles.TryDequeue(out var dequeuedHandle))
                        {
                            lock (_CurrentProcessedHandleLock)
                            {
                                if (_CurrentProcessedHandle != null)
                                    SubscribeToHandleEvents(_CurrentProcessedHandle, false);
                            }

                            // With nothing left to run, listeners receive null and the old main
                            // handle is detached.
                            OnMainProgressHandleChanged?.Invoke(this, null);

                            return;
                        }

                        if (!dequeuedHandle.IsDisposed)
                            maybeNextProgressHandle = dequeuedHandle;
                    }

                    lock (_CurrentProcessedHandleLock)
                    {
                        if (_CurrentProcessedHandle != null)
                        {
                            SubscribeToHandleEvents(_CurrentProcessedHandle, false);
                            // Null comes first and the new handle after it, so listeners see the
                            // old handle cleared before the new one is set.
                            OnMainProgressHandleChanged?.Invoke(this, null);
                        }

                        _CurrentProcessedHandle = maybeNextProgressHandle;
                        OnMainProgressHandleChanged?.Invoke(this, _CurrentProcessedHandle);
                        // Progress is attached after the switch event, so listeners learn of the
                        // new main handle before its first forwarded progress.
                        _CurrentProcessedHandle.OnProgressChanged += OnHandleProgressChanged;

                        // A handle disposed between the dequeue and this point triggers another
                        // pass that looks for a replacement.
                        if (_CurrentProcessedHandle.IsDisposed)
                            retry = true;
                    }
                }
            } while (retry);
        }
    }
}
