/*
 * Code-behind for the system configuration request dialog; it only builds the control from its
 * markup.
 */
using System.Windows.Controls;
using Visualization.App.View.Helper.Behaviors;

namespace Visualization.App.View.Dialog.SystemConfiguration
{
    public partial class SystemConfigurationRequestDialog : UserControl
    {
        public SystemConfigurationRequestDialog()
        {
            InitializeComponent();
        }
    }
}
