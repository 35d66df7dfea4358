namespace Visualization.App.ViewModel.Dialog.Parameter
{
    /// <summary>
    /// The state of the write request of a parameter edit dialog.
    /// </summary>
    internal enum ParameterEditDialogStatus
    {
        None,
        ProcessingRequest,
        Success,
        Cancelling,
        Cancelled,
        RequestFailed,
        NotAllValuesUpdated,
        ForcingNotEnabled
    }
}
