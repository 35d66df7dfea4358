/*
 * Code-behind for a user control that does nothing beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Dialog.TrendSystem
{
    /// <summary>
    /// Interaktionslogik für ExportConfigurationDialog.xaml
    /// </summary>
    public partial class ExportConfigurationDialog : UserControl
    {
        public ExportConfigurationDialog()
        {
            // Builds the elements declared in the XAML.
            InitializeComponent();
        }
    }
}
