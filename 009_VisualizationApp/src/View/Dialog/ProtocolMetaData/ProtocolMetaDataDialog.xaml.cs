/*
 * Code-behind for the protocol metadata dialog; its constructor only builds the control from its
 * markup and adds no behavior.
 */
using System.Windows;
using System.Windows.Controls;
using Visualization.App.View.Controls;
using Visualization.App.ViewModel.Dialog.ProtocolMetaData;

namespace Visualization.App.View.Dialog.ProtocolMetaData
{
    public partial class ProtocolMetaDataDialog : UserControl
    {
        public ProtocolMetaDataDialog()
        {
            InitializeComponent();
        }
    }
}
