/*
 * Code-behind for a dialog control that loads its markup and pulls keyboard focus onto its grid
 * when the user clicks anywhere but a color picker.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Visualization.App.View.Dialog.Schema
{
    /// <summary>
    /// Interaktionslogik für SchemaValueItemSettingsDialog.xaml
    /// </summary>
    internal partial class SchemaValueItemSettingsDialog : UserControl
    {
        #region CONSTRUCTORS

        public SchemaValueItemSettingsDialog() =>
            InitializeComponent();

        #endregion

        #region METHODS

        /// <summary>
        /// Mouse-down handler; clicks whose source is a color picker return early, so the picker
        /// still gets them.
        /// </summary>
        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Source is MaterialDesignThemes.Wpf.ColorPicker)
                return;

            // Moving focus to the grid takes it away from the element that held it, and setting
            // Handled stops the event going further.
            SchemaValueItemSettingsDialogGrid.Focus();
            e.Handled = true;
        }
        #endregion
    }
}
