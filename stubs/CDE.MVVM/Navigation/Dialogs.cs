// Stand-in for the maker's MVVM framework: dialogs, and the controller that hands them to the registered dialog handler.
using System;
using System.Threading.Tasks;

namespace CDE.MVVM.Navigation
{
    public interface IDialog
    {
        /// <summary>
        /// Set by the dialog handler before the dialog is shown; the dialog ends by setting its result.
        /// </summary>
        TaskCompletionSource<DialogResult> Completion { get; set; }
    }

    public interface IWindowDialog : IDialog
    {
        string WindowTitle { get; }

        TimeSpan MinimumVisibleTimeSpan { get; }

        bool AllowMinimize { get; set; }

        bool DoDarkenBackground { get; set; }
    }

    public interface IDialogHandler
    {
        Task<DialogResult> OnShowDialogAsync(IDialog dialog);

        Task OnShowExceptionAsync(Exception ex);
    }

    public interface IDialogController
    {
        IDialogHandler Handler { get; set; }

        Task<DialogResult> ShowDialogAsync(IDialog dialog);

        Task ShowExceptionAsync(Exception ex);
    }

    public class DialogController : IDialogController
    {
        public IDialogHandler Handler { get; set; }

        public Task<DialogResult> ShowDialogAsync(IDialog dialog)
        {
            return GetHandler().OnShowDialogAsync(dialog);
        }

        public Task ShowExceptionAsync(Exception ex)
        {
            return GetHandler().OnShowExceptionAsync(ex);
        }

        private IDialogHandler GetHandler()
        {
            return Handler ?? throw new InvalidOperationException("No dialog handler is set.");
        }
    }
}
