/*
 * A WPF window that hosts a dialog view model as its DataContext. The window refuses to close
 * until SetDoAllowClose has been called, keeps its centre fixed while its size changes, and
 * follows minimize requests raised by an AbstractDialogViewModel. Modeless dialogs start out owned
 * by the main window so they open centred on it, then drop the owner on first activation. A window
 * message hook marks hit-test messages as handled when their lParam does not fit into 32 bits.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.ComponentModel;
using System.Threading.Tasks;
using CDE.MVVM.Navigation;

namespace Visualization.App.View.Dialog
{
    /// <summary>
    /// The <see cref="Window"/> derived class representing a <see cref="IDialog"/>.
    /// </summary>
    public partial class DialogWindow : Window
    {
        private readonly bool _DoRemoveOwnerAfterActivated;

        public DialogWindow(IDialog dialogViewModel, Window ownerWindow, bool doAllowMinimize)
        {
            DataContext = dialogViewModel ?? throw new ArgumentNullException(nameof(dialogViewModel), "You need to pass a dialog view model as data context!");

            // Register window state change event
            if (dialogViewModel is AbstractDialogViewModel viewModel)
            {
                // Lets the view model's minimize command change this window's state; the handler
                // is removed again in OnClosing.
                viewModel.OnWindowStateChanged += OnWindowStateChanged;
            }

            // Assigned before Init because Init reads this field to decide whether to hook
            // Activated.
            _DoRemoveOwnerAfterActivated = doAllowMinimize;
            Init(ownerWindow, doAllowMinimize);
            // Registered before the native window exists, so the measure is redone once the HWND
            // has been created.
            FixLayout(this);

            InitializeComponent();
        }

        /// <summary>
        /// Sets the owner, the startup location and the resize mode of the window.
        /// </summary>
        /// <param name="ownerWindow">The owner window.</param>
        /// <param name="doAllowMinimize">Whether to allow minization of this dialog.</param>
        private void Init(Window ownerWindow, bool doAllowMinimize)
        {
            if (ownerWindow != null)
            {
                // An owned WPF window stays in front of its owner and can be centred on it.
                Owner = ownerWindow;
            }
            WindowStartupLocation = ownerWindow == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            // Modeless dialogs get only a minimize button; blocking dialogs can be neither resized
            // nor minimized.
            ResizeMode = doAllowMinimize ? ResizeMode.CanMinimize : ResizeMode.NoResize;

            if (_DoRemoveOwnerAfterActivated)
            {
                Activated += OnWindowActivated;
            }
        }

        /// <summary>
        /// Handles the window Activated event. This removes the current Owner.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void OnWindowActivated(object sender, EventArgs e)
        {
            // Remove event subscription
            Activated -= OnWindowActivated;

            // Remove owner
            if (_DoRemoveOwnerAfterActivated)
            {
                // Dropping the owner after the first activation keeps the centred start position
                // but lets the modeless dialog be minimized and fall behind the main window on its
                // own.
                Owner = null;
            }
        }

        /// <summary>
        /// Called when we need to put the Window into the specified state.
        /// The dialogs especially should allow getting in the background and allow reading the flash logs.
        /// </summary>
        /// <param name="windowState">The new window state.</param>
        private void OnWindowStateChanged(WindowState windowState)
        {
            WindowState = windowState;
        }

        /// <summary>
        /// Gets a value indicating whether we should allow close.
        /// </summary>
        public bool DoAllowClose { get; private set; }

        /// <summary>
        /// Sets the do allow close.
        /// </summary>
        public void SetDoAllowClose()
        {
            DoAllowClose = true;
        }

        /// <summary>
        /// Shows the window (modal, or modeless when minimizing is allowed) and closes it once the task has
        /// completed and the window has been visible for at least <paramref name="minShowDurationMs"/>.
        /// </summary>
        /// <returns>The result of <see cref="Window.ShowDialog"/>; null for a modeless window.</returns>
        public bool? ShowDialogUntilTaskCompletion(Task task, int minShowDurationMs, bool allowMinimize)
        {
            CloseOnCompletionAsync(task, minShowDurationMs);

            if (allowMinimize)
            {
                Show();
                return null;
            }

            return ShowDialog();
        }

        private async void CloseOnCompletionAsync(Task task, int minShowDurationMs)
        {
            var minShowDelay = Task.Delay(Math.Max(0, minShowDurationMs));
            try
            {
                await task.ConfigureAwait(true);
            }
            catch (Exception)
            {
                // A failed dialog task closes the window as well; its caller sees the failure.
            }

            await minShowDelay.ConfigureAwait(true);
            SetDoAllowClose();
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!DoAllowClose)
            {
                // Cancels every close request, including the title bar and Alt+F4, until
                // SetDoAllowClose has been called.
                e.Cancel = true;
            }

            // Unregister window state change event
            if (!e.Cancel && DataContext is AbstractDialogViewModel viewModel)
            {
                viewModel.OnWindowStateChanged -= OnWindowStateChanged;
            }

            base.OnClosing(e);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            try
            {
                // Verschiebe das Fenster automatisch an die exakte Mitte des Hauptfensters.
                if (sizeInfo.HeightChanged)
                {
                    // Shifts by half the size change so the centre stays in place: growing from
                    // 200 to 300 high moves Top up by 50.
                    Top += (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2;
                }
                if (sizeInfo.WidthChanged)
                {
                    Left += (sizeInfo.PreviousSize.Width - sizeInfo.NewSize.Width) / 2;
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Default().Error("Failed to automatically reposition a window!", ex);
            }
        }

        private static void FixLayout(Window window)
        {
            // Declared first so the lambda can refer to itself and unsubscribe, which makes the
            // handler run only once.
            EventHandler handler = null;
            handler = (s, e) =>
            {
                window.InvalidateMeasure();
                window.SourceInitialized -= handler;
            };
            window.SourceInitialized += handler;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var source = PresentationSource.FromVisual(this) as HwndSource;
            source?.AddHook(HookProc);
        }

        private const int WM_NCHITTEST = 0x0084;

        public static IntPtr HookProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            switch (msg)
            {
                case DialogWindow.WM_NCHITTEST:
                    {
                        try
                        {
                            // In a 64-bit process ToInt32 throws OverflowException when the
                            // pointer value is outside the int range; the converted value itself
                            // is not used.
                            int lParint = lParam.ToInt32();
                        }
                        catch (OverflowException)
                        {
                            // Marking the message handled keeps it from going on to WPF's own
                            // processing for this window.
                            handled = true;
                        }
                    }
                    break;
            }
            
            return IntPtr.Zero;
        }
    }
}
