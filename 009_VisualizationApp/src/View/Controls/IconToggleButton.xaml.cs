/*
 * Toggle button exposing two SVG icons, a right one and a left one, each with its own path,
 * foreground brush, padding, height and width for its XAML to bind. The code-behind only registers
 * these dependency properties with defaults and loads the XAML in the constructor. The right path
 * defaults to the SwitchOn file and the left to SwitchOff, both under the icon resource folder.
 * The static fields are state shared by every instance: one grey brush and one padding value serve
 * as defaults, and they must be initialized before the registrations that read them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Interaction logic for IconToggleButton.xaml
    /// </summary>
    internal partial class IconToggleButton : ToggleButton
    {
        /// <summary>
        /// Freezes the shared default brush the first time an instance is built, and the IsFrozen
        /// check makes later constructions skip this step. A frozen brush cannot be modified, so
        /// the one object used as default by both brush properties of every instance can be shared
        /// by all of them and read from any thread.
        /// </summary>
        public IconToggleButton()
        {
            if (!DEFAULT_BRUSH.IsFrozen)
            {
                try
                {
                    // Freeze throws InvalidOperationException when the brush cannot be frozen.
                    // That exception is caught and logged, and construction goes on with the brush
                    // as it is.
                    DEFAULT_BRUSH.Freeze();
                }
                catch (InvalidOperationException ex)
                {
                    Logging.Logger.Default().Error($"Failed to freeze default brush.", ex);
                }
            }

            // Runs after the freeze, so bindings made while the XAML loads already see the frozen
            // default brush.
            this.InitializeComponent();
        }

        /// <summary>
        /// Static fields initialize in textual order, so this brush must stay above the brush
        /// registrations below; moved after them, those registrations would receive null as their
        /// default. The colour is a mid grey with 117 on every channel.
        /// </summary>
        private static readonly Brush DEFAULT_BRUSH = new SolidColorBrush(Color.FromRgb(117, 117, 117));

        /// <summary>
        /// Folder prefix for the icon paths. The two constants built from it hold the same strings
        /// as the literal defaults of RightSvgPath and LeftSvgPath.
        /// </summary>
        private const string BASE_PATH = "/Resources/Images/Icons/";

        public static readonly DependencyProperty RightSvgPathProperty =
            DependencyProperty.Register(nameof(RightSvgPath), typeof(String), typeof(IconToggleButton), new FrameworkPropertyMetadata("/Resources/Images/Icons/UI_SwitchOn.svg"));

        private const string RESOURCE_PATH_ICON_ON = BASE_PATH + "UI_SwitchOn.svg";
        
        public String RightSvgPath
        {
            get => (String)GetValue(RightSvgPathProperty);
            set => SetValue(RightSvgPathProperty, value);
        }

        public static readonly DependencyProperty LeftSvgPathProperty =
            DependencyProperty.Register(nameof(LeftSvgPath), typeof(String), typeof(IconToggleButton), new FrameworkPropertyMetadata("/Resources/Images/Icons/UI_SwitchOff.svg"));

        private const string RESOURCE_PATH_ICON_OFF = BASE_PATH + "UI_SwitchOff.svg";

        public String LeftSvgPath
        {
            get => (String)GetValue(LeftSvgPathProperty);
            set => SetValue(LeftSvgPathProperty, value);
        }

        /// <summary>
        /// Both foreground properties use the same DEFAULT_BRUSH instance as their default. Setting
        /// one replaces it only for that property of that instance.
        /// </summary>
        public static readonly DependencyProperty RightForegroundBrushProperty =
            DependencyProperty.Register(nameof(RightForegroundBrush), typeof(Brush), typeof(IconToggleButton), new FrameworkPropertyMetadata(DEFAULT_BRUSH));

        public Brush RightForegroundBrush
        {
            get => (Brush)GetValue(RightForegroundBrushProperty);
            set => SetValue(RightForegroundBrushProperty, value);
        }

        public static readonly DependencyProperty LeftForegroundBrushProperty =
            DependencyProperty.Register(nameof(LeftForegroundBrush), typeof(Brush), typeof(IconToggleButton), new FrameworkPropertyMetadata(DEFAULT_BRUSH));

        public Brush LeftForegroundBrush
        {
            get => (Brush)GetValue(LeftForegroundBrushProperty);
            set => SetValue(LeftForegroundBrushProperty, value);
        }

        /// <summary>
        /// Ten on the left and right and eight on the top and bottom, the default for both padding
        /// properties. It is static readonly, so like DEFAULT_BRUSH it must stay above the
        /// registrations that read it.
        /// </summary>
        private static readonly Thickness DEFAULT_ICON_PADDING = new Thickness(10, 8, 10, 8);

        public static readonly DependencyProperty RightIconPaddingProperty =
            DependencyProperty.Register(nameof(RightIconPadding), typeof(Thickness), typeof(IconToggleButton), new FrameworkPropertyMetadata(DEFAULT_ICON_PADDING));

        public Thickness RightIconPadding
        {
            get => (Thickness)GetValue(RightIconPaddingProperty);
            set => SetValue(RightIconPaddingProperty, value);
        }

        public static readonly DependencyProperty LeftIconPaddingProperty =
            DependencyProperty.Register(nameof(LeftIconPadding), typeof(Thickness), typeof(IconToggleButton), new FrameworkPropertyMetadata(DEFAULT_ICON_PADDING));

        public Thickness LeftIconPadding
        {
            get => (Thickness)GetValue(LeftIconPaddingProperty);
            set => SetValue(LeftIconPaddingProperty, value);
        }

        /// <summary>
        /// This is a const, so its place in the file does not matter. The height and width
        /// properties are typed Int32, so values set on them must be whole numbers, for example 12
        /// rather than 12.5.
        /// </summary>
        private const Int32 DEFAULT_ICON_HEIGHT = 12;

        public static readonly DependencyProperty RightIconHeightProperty =
            DependencyProperty.Register(nameof(RightIconHeight), typeof(Int32), typeof(IconToggleButton), new FrameworkPropertyMetadata(DEFAULT_ICON_HEIGHT));
        
        public Int32 RightIconHeight
        {
            get => (Int32)GetValue(RightIconHeightProperty);
            set => SetValue(RightIconHeightProperty, value);
        }

        public static readonly DependencyProperty LeftIconHeightProperty =
            DependencyProperty.Register(nameof(LeftIconHeight), typeof(Int32), typeof(IconToggleButton), new FrameworkPropertyMetadata(DEFAULT_ICON_HEIGHT));

        public Int32 LeftIconHeight
        {
            get => (Int32)GetValue(LeftIconHeightProperty);
            set => SetValue(LeftIconHeightProperty, value);
        }

        private const Int32 DEFAULT_ICON_WIDTH = 12;

        public static readonly DependencyProperty RightIconWidthProperty =
            DependencyProperty.Register(nameof(RightIconWidth), typeof(Int32), typeof(IconToggleButton), new FrameworkPropertyMetadata(DEFAULT_ICON_WIDTH));

        public Int32 RightIconWidth
        {
            get => (Int32)GetValue(RightIconWidthProperty);
            set => SetValue(RightIconWidthProperty, value);
        }

        public static readonly DependencyProperty LeftIconWidthProperty =
            DependencyProperty.Register(nameof(LeftIconWidth), typeof(Int32), typeof(IconToggleButton), new FrameworkPropertyMetadata(DEFAULT_ICON_WIDTH));

        public Int32 LeftIconWidth
        {
            get => (Int32)GetValue(LeftIconWidthProperty);
            set => SetValue(LeftIconWidthProperty, value);
        }
    }
}
