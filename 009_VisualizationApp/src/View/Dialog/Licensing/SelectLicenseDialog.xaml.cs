/*
 * Code-behind for a user control with no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Licensing
{
    /// <summary>
    /// Interaktionslogik für SelectLicenseDialog.xaml
    /// </summary>
    public partial class SelectLicenseDialog : UserControl
    {
        public SelectLicenseDialog()
        {
            // Builds the elements declared in the XAML.
            InitializeComponent();
        }
    }
}
