using System;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.Common.Progress
{
    /// <summary>
    /// Collects the handles of background tasks and reports the progress of one main task at a
    /// time.
    /// </summary>
    internal interface IBackgroundTaskProgressReporter
    {
        event EventHandler<ProgressChangedEventArgs> OnProgressChanged;
        event EventHandler<BackgroundTaskProgressHandle> OnMainProgressHandleChanged;
        event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskStarted;
        event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFailed;
        event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskCancelled;
        event EventHandler<BackgroundTaskProgressHandle> OnBackgroundTaskFinished;
        event EventHandler<Notification> OnShowNotification;

        void ObserveHandle(BackgroundTaskProgressHandle handle);

        void PushSnackbarNotification(string message);
    }
}
