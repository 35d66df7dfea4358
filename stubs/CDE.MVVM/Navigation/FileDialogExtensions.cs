// Stand-in for the maker's MVVM framework: shows the system file and folder dialogs over the main window.
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace CDE.MVVM.Navigation
{
    public static class FileDialogExtensions
    {
        public static DialogResult ShowDialogCentered(this Microsoft.Win32.CommonDialog dialog)
        {
            Window owner = Application.Current?.MainWindow;
            bool? result = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            return result == true ? DialogResult.OK : DialogResult.Cancel;
        }

        public static DialogResult ShowDialogCentered(this Forms.CommonDialog dialog)
        {
            Window owner = Application.Current?.MainWindow;
            Forms.DialogResult result = owner == null
                ? dialog.ShowDialog()
                : dialog.ShowDialog(new OwnerWindow(new WindowInteropHelper(owner).Handle));
            return result == Forms.DialogResult.OK || result == Forms.DialogResult.Yes ? DialogResult.OK : DialogResult.Cancel;
        }

        private sealed class OwnerWindow : Forms.IWin32Window
        {
            public OwnerWindow(System.IntPtr handle)
            {
                Handle = handle;
            }

            public System.IntPtr Handle { get; }
        }
    }
}
