/*
 * Code-behind for a user control that only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Visualization.App.View.Dialog.Generic
{
    /// <summary>
    /// Interaktionslogik für GenericDialog.xaml
    /// </summary>
    public partial class GenericDialog : UserControl
    {
        public GenericDialog()
        {
            // Builds the elements declared in the XAML.
            InitializeComponent();
        }
    }
}
