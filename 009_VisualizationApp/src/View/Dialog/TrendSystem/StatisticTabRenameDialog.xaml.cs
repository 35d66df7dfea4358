/*
 * Code-behind for a user control that does nothing beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Dialog.TrendSystem
{
    /// <summary>
    /// Interaktionslogik für StatisticTabRenameDialog.xaml
    /// </summary>
    public partial class StatisticTabRenameDialog : UserControl
    {
        public StatisticTabRenameDialog()
        {
            // Builds the elements declared in the XAML.
            InitializeComponent();
        }
    }
}
