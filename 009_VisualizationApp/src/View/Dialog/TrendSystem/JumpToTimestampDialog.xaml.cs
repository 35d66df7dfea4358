/*
 * Code-behind for a dialog control whose language follows the app's UI culture setting.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Settings;

namespace Visualization.App.View.Dialog.TrendSystem
{
    /// <summary>
    /// Interaktionslogik für JumpToTimestampDialog.xaml
    /// </summary>
    public partial class JumpToTimestampDialog : UserControl
    {
        public JumpToTimestampDialog()
        {
            var settings = SimpleIoc.Default.GetInstance<ISettingsModel>();
            // Set before InitializeComponent, so the elements built from the markup inherit this
            // language, which WPF uses for culture-aware formatting.
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(settings.AppSettings.CultureSettings.UiCulture.IetfLanguageTag);

            InitializeComponent();
        }
    }
}
