/*
 * Defines a user control that exposes a FileHeader through the bindable Information dependency
 * property, so a parent view can pass the header in.
 */
using System.Windows;
using System.Windows.Controls;

using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.View.Controls
{
    public partial class ImportHeader : UserControl
    {

        public ImportHeader(){
            InitializeComponent();
        }


        /// <summary>
        /// Registered with a null default, so Information stays null until a header is set or
        /// bound.
        /// </summary>
        public static readonly DependencyProperty InformationProperty = DependencyProperty.Register(
            nameof(Information),
            typeof(FileHeader),
            typeof(ImportHeader),
            new FrameworkPropertyMetadata(null));
        public FileHeader Information
        {
            get { return GetValue(InformationProperty) as FileHeader; }
            set { SetValue(InformationProperty, value); }
        }

    }
}
