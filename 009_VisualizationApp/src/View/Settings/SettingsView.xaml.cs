/*
 * Code-behind for a settings user control; the constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Visualization.App.View.Settings {
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl {
        public SettingsView() {
            this.InitializeComponent();
        }
    }
}
