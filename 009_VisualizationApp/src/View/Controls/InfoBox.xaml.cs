/*
 * User control for a status panel whose code-behind only registers four dependency properties for
 * its XAML to bind: a brush for the colour indicator, a DoShowIntermediateProgress flag, an SVG
 * icon path and arbitrary content. There are no change callbacks, so the panel reacts to new
 * values only through those bindings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Interaction logic for InfoBox.xaml
    /// </summary>
    public partial class InfoBox : UserControl
    {
        /// <summary>
        /// Default null, so no indicator brush is set until a caller supplies one. The registered
        /// names are literals and must match the CLR property names below.
        /// </summary>
        public static readonly DependencyProperty ColorIndicatorBrushProperty =
            DependencyProperty.Register("ColorIndicatorBrush", typeof(Brush), typeof(InfoBox), new PropertyMetadata(null));

        public static readonly DependencyProperty DoShowIntermediateProgressProperty =
            DependencyProperty.Register("DoShowIntermediateProgress", typeof(Boolean), typeof(InfoBox), new PropertyMetadata(false));

        public static readonly DependencyProperty SvgIconPathProperty =
            DependencyProperty.Register("SvgIconPath", typeof(String), typeof(InfoBox), new PropertyMetadata(null));

        /// <summary>
        /// Typed as object, so any value or element can be placed in the panel; the default is
        /// null.
        /// </summary>
        public static readonly DependencyProperty InfoContentProperty =
            DependencyProperty.Register("InfoContent", typeof(object), typeof(InfoBox), new PropertyMetadata(null));

        public InfoBox()
        {
            this.InitializeComponent();
        }

        public Brush ColorIndicatorBrush
        {
            get => (Brush)base.GetValue(ColorIndicatorBrushProperty);
            set => base.SetValue(ColorIndicatorBrushProperty, value);
        }

        public Boolean DoShowIntermediateProgress
        {
            get => (Boolean)base.GetValue(DoShowIntermediateProgressProperty);
            set => base.SetValue(DoShowIntermediateProgressProperty, value);
        }

        public String SvgIconPath
        {
            get => (String)base.GetValue(SvgIconPathProperty);
            set => base.SetValue(SvgIconPathProperty, value);
        }

        public object InfoContent
        {
            get => base.GetValue(InfoContentProperty);
            set => base.SetValue(InfoContentProperty, value);
        }
    }
}
