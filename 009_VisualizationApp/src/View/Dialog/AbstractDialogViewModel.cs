/*
 * Base view model for the application's dialogs. It holds the values DialogHandler reads when it
 * shows a dialog: the window title, the minimum visible time, whether the window may be minimized
 * and whether the main window is dimmed. DialogHandler assigns Completion before the window opens,
 * and the view model ends the dialog by completing that source. MinimizeDialogCommand raises
 * OnWindowStateChanged, which DialogWindow subscribes to in its constructor and drops again when
 * closing, so the command only acts while a window is attached.
 */
using CDE.MVVM.Command;
using CDE.MVVM.Navigation;
using System;
using System.Threading.Tasks;
using System.Windows;
using Visualization.App.ViewModel;
using IAsyncCommand = CDE.MVVM.Command.IAsyncCommand;

namespace Visualization.App.View.Dialog
{
    /// <summary>
    /// Abstract view model serving as a base for all the dialogs in the application.
    /// </summary>
    /// <seealso cref="Visualization.App.ViewModel.BaseViewModel" />
    /// <seealso cref="IWindowDialog" />
    internal abstract class AbstractDialogViewModel : BaseViewModel, IWindowDialog
    {
        #region Properties

        /// <summary>
        /// Gets the window title.
        /// </summary>
        public abstract string WindowTitle { get; }

        /// <summary>
        /// Gets or sets the task completion source used to inform the caller of a result. <para />
        /// Note: Do not set the completion source in the inherited view model! <para />
        ///       If you need to react to the result, create a global property instead.
        /// </summary>
        public TaskCompletionSource<DialogResult> Completion { get; set; }

        /// <summary>
        /// Whether minimization of this window is allowed
        /// </summary>
        public bool AllowMinimize { get; set; }

        /// <summary>
        /// Event raised when we need to put the Window into the specified state.
        /// The dialogs especially should allow getting in the background and allow reading the flash logs.
        /// </summary>
        public event Action<WindowState> OnWindowStateChanged;

        #endregion Properties

        #region Commands

        /// <summary>
        /// Backing field for the lazily created command; it stays null until MinimizeDialogCommand
        /// is first read.
        /// </summary>
        private IAsyncCommand _MinimizeDialogCommand;

        /// <summary>
        /// Created on first read and then cached, so every binding gets the same command instance.
        /// </summary>
        public IAsyncCommand MinimizeDialogCommand => _MinimizeDialogCommand ?? (_MinimizeDialogCommand = new AsyncCommand(async () =>
        {
            // The null check makes the command do nothing when no DialogWindow is subscribed, for
            // example once the window has started closing.
            OnWindowStateChanged?.Invoke(WindowState.Minimized);
        }, this));

        #endregion Commands

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractDialogViewModel"/> class.
        /// </summary>
        protected AbstractDialogViewModel()
        {
        }

        /// <summary>
        /// Gets or sets the minimum visible time span which a window dialog should be visible. <para />
        /// Set it to <see cref="TimeSpan.Zero"/> when you do not want to use a minimum time span.
        /// </summary>
        /// <value>
        /// The minimum visible time span.
        /// </value>
        public virtual TimeSpan MinimumVisibleTimeSpan { get; protected set; } = TimeSpan.FromMilliseconds(750);

        /// <summary>
        /// Gets or sets the value on whether the background should be darkened while the dialog is shown.
        /// </summary>
        /// <value>
        /// <c>true</c> if Background should be darkened; otherwise, <c>false</c>.
        /// </value>
        public bool DoDarkenBackground { get; set; } = true;
    }
}
