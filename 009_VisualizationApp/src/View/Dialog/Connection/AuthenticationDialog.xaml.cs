/*
 * Code-behind for a user control that does nothing beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Connection
{
    /// <summary>
    /// Interaktionslogik für AuthenticationDialog.xaml
    /// </summary>
    public partial class AuthenticationDialog : UserControl
    {
        public AuthenticationDialog()
        {
            // Builds the elements declared in the XAML.
            InitializeComponent();
        }
    }
}
