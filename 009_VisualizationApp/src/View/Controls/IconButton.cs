/*
 * Icon-carrying button types. An abstract Button base holds the shared icon visibility, size and
 * margin properties; one subclass adds an SVG path string and another adds a PackIconKind. The
 * repeat-button variant derives from RepeatButton, so it cannot reuse the Button-based base class
 * and registers the same four properties plus SvgPath again under its own owner type. No code here
 * reads these values: they are plain dependency properties with no change callbacks or coercion,
 * there for styles and templates to bind to.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MaterialDesignThemes.Wpf;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Abstract, so only the SVG and PackIcon subclasses can be placed. The properties registered
    /// here with IconButtonBase as owner are inherited by both.
    /// </summary>
    internal abstract class IconButtonBase : Button
    {
        // Using a DependencyProperty as the backing store for IsIconVisible.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsIconVisibleProperty =
            DependencyProperty.Register("IsIconVisible", typeof(Boolean), typeof(IconButtonBase), new FrameworkPropertyMetadata(true));

        /// <summary>
        /// Defaults to true. The registered name is a string literal and must stay equal to this
        /// property name for XAML and bindings to find it.
        /// </summary>
        public Boolean IsIconVisible
        {
            get { return (Boolean)GetValue(IsIconVisibleProperty); }
            set { SetValue(IsIconVisibleProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IconHeight.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IconHeightProperty =
            DependencyProperty.Register("IconHeight", typeof(Double), typeof(IconButtonBase), new FrameworkPropertyMetadata(0.0));

        /// <summary>
        /// Defaults to 0.0, as IconWidth does, so a template that binds icon size straight to these
        /// gets a zero-sized icon until both are set.
        /// </summary>
        public Double IconHeight
        {
            get { return (Double)GetValue(IconHeightProperty); }
            set { SetValue(IconHeightProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IconWidth.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IconWidthProperty =
            DependencyProperty.Register("IconWidth", typeof(Double), typeof(IconButtonBase), new FrameworkPropertyMetadata(0.0));

        public Double IconWidth
        {
            get { return (Double)GetValue(IconWidthProperty); }
            set { SetValue(IconWidthProperty, value); }
        }

        // Using a DependencyProperty as the backing store for IconMargin.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IconMarginProperty =
            DependencyProperty.Register("IconMargin", typeof(Thickness), typeof(IconButtonBase), new FrameworkPropertyMetadata(new Thickness()));

        /// <summary>
        /// Defaults to a Thickness with every side zero, so no extra space is added around the
        /// icon.
        /// </summary>
        public Thickness IconMargin
        {
            get { return (Thickness)GetValue(IconMarginProperty); }
            set { SetValue(IconMarginProperty, value); }
        }
    }

    internal class SvgIconButton : IconButtonBase
    {
        // Using a DependencyProperty as the backing store for SvgPath.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SvgPathProperty =
            DependencyProperty.Register("SvgPath", typeof(String), typeof(SvgIconButton), new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// The metadata constructor is given only a null change callback, so the default is the
        /// string type's default, null, and the button has no path until one is set.
        /// </summary>
        public String SvgPath
        {
            get { return (String)GetValue(SvgPathProperty); }
            set { SetValue(SvgPathProperty, value); }
        }
    }

    internal class IconButton : IconButtonBase
    {
        /// <summary>
        /// Defaults to default(PackIconKind), the enum's zero value, so IconKind always holds a
        /// value of the enum even when never set.
        /// </summary>
        public static readonly DependencyProperty IconKindProperty =
            DependencyProperty.Register("IconKind", typeof(PackIconKind), typeof(IconButton), new FrameworkPropertyMetadata((PackIconKind)default));

        public PackIconKind IconKind
        {
            get { return (PackIconKind)GetValue(IconKindProperty); }
            set { SetValue(IconKindProperty, value); }
        }
    }

    /// <summary>
    /// This duplicates the IconButtonBase properties instead of inheriting them. Each one is
    /// registered with SvgIconRepeatButton as owner, so they are separate properties from the base
    /// class's even though names, types and defaults match. A setter or binding aimed at
    /// IconButtonBase's properties does not reach these.
    /// </summary>
    internal class SvgIconRepeatButton : RepeatButton
    {
        /// <summary>
        /// Same null default as SvgIconButton.SvgPath, taken from the string type because only a
        /// null callback is passed.
        /// </summary>
        public static readonly DependencyProperty SvgPathProperty =
            DependencyProperty.Register("SvgPath", typeof(String), typeof(SvgIconRepeatButton), new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        public String SvgPath
        {
            get { return (String)GetValue(SvgPathProperty); }
            set { SetValue(SvgPathProperty, value); }
        }

        /// <summary>
        /// Default true, mirroring IconButtonBase.IsIconVisible, so the two button families start
        /// out alike.
        /// </summary>
        public static readonly DependencyProperty IsIconVisibleProperty =
            DependencyProperty.Register("IsIconVisible", typeof(Boolean), typeof(SvgIconRepeatButton), new FrameworkPropertyMetadata(true));

        public Boolean IsIconVisible
        {
            get { return (Boolean)GetValue(IsIconVisibleProperty); }
            set { SetValue(IsIconVisibleProperty, value); }
        }

        /// <summary>
        /// The zero size defaults match IconButtonBase, including the zero-sized result when a
        /// template binds straight to them.
        /// </summary>
        public static readonly DependencyProperty IconHeightProperty =
            DependencyProperty.Register("IconHeight", typeof(Double), typeof(SvgIconRepeatButton), new FrameworkPropertyMetadata(0.0));

        public Double IconHeight
        {
            get { return (Double)GetValue(IconHeightProperty); }
            set { SetValue(IconHeightProperty, value); }
        }

        public static readonly DependencyProperty IconWidthProperty =
            DependencyProperty.Register("IconWidth", typeof(Double), typeof(SvgIconRepeatButton), new FrameworkPropertyMetadata(0.0));

        public Double IconWidth
        {
            get { return (Double)GetValue(IconWidthProperty); }
            set { SetValue(IconWidthProperty, value); }
        }

        public static readonly DependencyProperty IconMarginProperty =
            DependencyProperty.Register("IconMargin", typeof(Thickness), typeof(SvgIconRepeatButton), new FrameworkPropertyMetadata(new Thickness()));

        public Thickness IconMargin
        {
            get { return (Thickness)GetValue(IconMarginProperty); }
            set { SetValue(IconMarginProperty, value); }
        }
    }
}
