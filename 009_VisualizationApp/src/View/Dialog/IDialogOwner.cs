namespace Visualization.App.View.Dialog
{
    /// <summary>
    /// The owner of the dialogs shown by the <see cref="DialogHandler"/>; it dims its content while a blocking dialog is open.
    /// </summary>
    internal interface IDialogOwner
    {
        void DarkenBackground(bool doDarken);
    }
}
