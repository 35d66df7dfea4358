namespace Visualization.App.ViewModel.Dialog.ProtocolMetaData
{
    /// <summary>
    /// What the protocol meta data dialog is doing.
    /// </summary>
    internal enum ProtocolMetaDataDialogState
    {
        Default,
        RefreshingValues,
        SavingValues
    }
}
