namespace Visualization.App.ViewModel.Dialog.Generic
{
    /// <summary>
    /// The kind of message a dialog shows; IntermediateProgress shows a running task.
    /// </summary>
    public enum Severity
    {
        Info,
        Warning,
        Error,
        Exception,
        IntermediateProgress
    }
}
