/*
 * Code-behind for a user control that does nothing beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Schema
{
    /// <summary>
    /// Interaktionslogik für SchemaPageRenameDialog.xaml
    /// </summary>
    public partial class SchemaPageRenameDialog : UserControl
    {
        public SchemaPageRenameDialog()
        {
            // Builds the elements declared in the XAML.
            InitializeComponent();
        }
    }
}
