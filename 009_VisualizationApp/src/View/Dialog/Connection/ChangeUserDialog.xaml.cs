/*
 * Code-behind for a user control with no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Connection
{
    /// <summary>
    /// Interaction logic for ChangeUserDialog.xaml
    /// </summary>
    public partial class ChangeUserDialog : UserControl
    {
        public ChangeUserDialog()
        {
            // Builds the elements declared in the XAML.
            InitializeComponent();
        }
    }
}
