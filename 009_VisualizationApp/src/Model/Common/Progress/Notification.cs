/*
 * Immutable message for the user, shown as a dialog or a snackbar; severity defaults to Info, and
 * an exception can be attached as the failure cause.
 */
using Visualization.App.ViewModel.Dialog.Generic;

namespace Visualization.App.Model.Common.Progress
{
    class Notification
    {
        public string Title { get; }
        public string Message { get; }
        public Type NotificationType { get; }
        public Severity Severity { get; }
        public System.Exception FailureCause { get; }

        public Notification(string title, string message, Type notificationType, Severity severity = Severity.Info, System.Exception failureCause = null)
        {
            Title = title;
            Message = message;
            NotificationType = notificationType;
            Severity = severity;
            FailureCause = failureCause;
        }

        public enum Type
        {
            Dialog,
            Snackbar
        }
    }
}
