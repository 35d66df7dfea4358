using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog
{
    /// <summary>
    /// A dialog that is confirmed with OK, once its input is valid, or left with Cancel.
    /// </summary>
    internal abstract class AbstractConfirmDialogViewModel : AbstractDialogViewModel
    {
        private IAsyncCommand _OkCommand;
        private IAsyncCommand _CancelCommand;

        /// <summary>
        /// Ends the dialog with <see cref="DialogResult.OK"/> if <see cref="AreAllFieldsValid"/>.
        /// </summary>
        public IAsyncCommand OkCommand => _OkCommand ??= new AsyncCommand(() =>
        {
            if (AreAllFieldsValid)
            {
                Completion?.TrySetResult(DialogResult.OK);
            }
        }, this);

        public IAsyncCommand CancelCommand => _CancelCommand ??= new AsyncCommand(() =>
        {
            Completion?.TrySetResult(DialogResult.Cancel);
        }, this);

        /// <summary>
        /// Whether the input may be confirmed.
        /// </summary>
        public virtual bool AreAllFieldsValid => true;

        /// <summary>
        /// Tells the view that the validity may have changed.
        /// </summary>
        protected void RaiseValidityChanged()
        {
            RaisePropertyChanged(nameof(AreAllFieldsValid));
        }
    }
}
