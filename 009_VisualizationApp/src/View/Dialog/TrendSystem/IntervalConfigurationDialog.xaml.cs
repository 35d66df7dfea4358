/*
 * Code-behind for a user control that does nothing beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Dialog.TrendSystem
{
    /// <summary>
    /// Interaction logic for IntervalConfigurationDialog.xaml
    /// </summary>
    public partial class IntervalConfigurationDialog : UserControl
    {
        public IntervalConfigurationDialog()
        {
            // Builds the elements declared in the XAML.
            InitializeComponent();
        }
    }
}
