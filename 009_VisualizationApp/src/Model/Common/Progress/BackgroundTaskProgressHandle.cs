using System;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Common.Progress
{
    /// <summary>
    /// Keeps all information about the state of the background operation.
    /// </summary>
    internal class BackgroundTaskProgressHandle : IDisposable
    {
        #region Properties

        public bool IsRunning { get; private set; }

        public bool IsDisposed { get; private set; }

        #endregion Properties

        #region Events

        /// <summary>
        /// Event that should inform that the background operation is currently been processed.
        /// </summary>
        public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskStarted;

        /// <summary>
        /// Event that will be broadcasted when an progress update was reported.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> OnProgressChanged;

        /// <summary>
        /// Event that will be broadcasted when the operation failed.
        /// </summary>
        public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFailed;

        /// <summary>
        /// Event that will be broadcasted when the operation was cancelled.
        /// </summary>
        public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskCancelled;

        /// <summary>
        /// Event that will be broadcasted when the operation terminated, without error or cancellation.
        /// </summary>
        public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFinished;

        /// <summary>
        /// Event that is invoked when this <see cref="BackgroundTaskProgressHandle"/> is been disposed.
        /// </summary>
        public event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskHandleDispose;

        /// <summary>
        /// Event that is invoked when a UI notification should be shown.
        /// </summary>
        public event EventHandler<Notification> OnShowNotification;

        #endregion Events

        #region Methods

        /// <summary>
        /// The notification is shown after the state event, so subscribers see the new state before
        /// the UI message appears.
        /// </summary>
        public void SetIsRunning(Notification notification = null)
        {
            IsRunning = true;
            OnBackgroundTaskStarted?.Invoke(this, this);
            if (null != notification)
            {
                OnShowNotification?.Invoke(this, notification);
            }
        }

        /// <summary>
        /// Cancellation, failure and finish each clear IsRunning and raise only their own event;
        /// nothing stops more than one of them from being called.
        /// </summary>
        public void SetIsCancelled(Notification notification = null)
        {
            IsRunning = false;
            OnBackgroundTaskCancelled?.Invoke(this, this);
            if (null != notification)
            {
                OnShowNotification?.Invoke(this, notification);
            }
        }

        public void SetIsFailed(Notification notification = null)
        {
            IsRunning = false;
            OnBackgroundTaskFailed?.Invoke(this, this);
            if (null != notification)
            {
                OnShowNotification?.Invoke(this, notification);
            }
        }

        public void SetIsFinished(Notification notification = null)
        {
            IsRunning = false;
            OnBackgroundTaskFinished?.Invoke(this, this);
            if (null != notification)
            {
                OnShowNotification?.Invoke(this, notification);
            }
        }

        /// <summary>
        /// Passes on the original sender, not this handle, so subscribers can see where the
        /// progress report came from.
        /// </summary>
        public void OnProgressUpdateReceived(object sender, ProgressChangedEventArgs eventArgs)
        {
            OnProgressChanged?.Invoke(sender, eventArgs);
        }

        /// <summary>
        /// The dispose event fires only once. Event subscriptions are not removed, so the handle
        /// can still raise events after disposal.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            OnBackgroundTaskHandleDispose?.Invoke(this, this);
        }

        #endregion Methods
    }
}
