/*
 * Code-behind for a user control with no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Tab
{
    /// <summary>
    /// Interaktionslogik für SourceTabRenameDialog.xaml
    /// </summary>
    public partial class SourceTabRenameDialog : UserControl
    {
        public SourceTabRenameDialog()
        {
            // Builds the elements declared in the XAML.
            InitializeComponent();
        }
    }
}
