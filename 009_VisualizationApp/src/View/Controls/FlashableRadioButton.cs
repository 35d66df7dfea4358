/*
 * Radio button that can put its template into a repeating flash state, with its brushes, bullet
 * shape and hover look exposed as dependency properties for its style to bind to. Each property
 * has an instance wrapper plus static Get/Set helpers that accept any DependencyObject and
 * tolerate a null target. Three places drive the flash state. The IsFlashing change callback jumps
 * straight to the matching state. OnChecked and the end of a press both step through NotFlashing
 * and back to Flashing, so the animation starts over. Every state switch skips transitions.
 */
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// These attributes declare the two states of the FlashingStates group so tools and templates
    /// can see them. The names come from the constants below and must match the VisualState names
    /// in the control template exactly; otherwise GoToState finds nothing and the button never
    /// flashes.
    /// </summary>
    [TemplateVisualState(Name = VISUAL_STATE_NOT_FLASHING, GroupName = VISUAL_STATE_FLASHING_GROUP_NAME)]
    [TemplateVisualState(Name = VISUAL_STATE_FLASHING, GroupName = VISUAL_STATE_FLASHING_GROUP_NAME)]
    internal class FlashableRadioButton : RadioButton
    {
        /// <summary>
        /// The group and state names are shared by the attributes above and by every GoToState
        /// call, so renaming one here needs the same rename in the template.
        /// </summary>
        private const string VISUAL_STATE_FLASHING_GROUP_NAME = "FlashingStates";
        private const string VISUAL_STATE_FLASHING = "Flashing";
        private const string VISUAL_STATE_NOT_FLASHING = "NotFlashing";

        #region IsFlashing
        /// <summary>
        /// A change of this value calls OnIsFlashingChanged, which moves the control into the
        /// matching state even when the button is not checked. The callback runs only on a change,
        /// so at the default false this code enters no state.
        /// </summary>
        public static readonly DependencyProperty IsFlashingProperty = DependencyProperty.Register(
            nameof(IsFlashing),
            typeof(bool),
            typeof(FlashableRadioButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsFlashingChanged));

        /// <summary>
        /// <para>Gets or sets if this <see cref="FlashableRadioButton"/> should flash when checked.</para>
        /// <para>Ohterwise, it will only be highlighted without flashing.</para>
        /// </summary>
        public bool IsFlashing
        {
            get => (bool)GetValue(IsFlashingProperty);
            set => SetValue(IsFlashingProperty, value);
        }

        /// <inheritdoc cref="IsFlashing"/>
        public static bool GetIsFlashing(DependencyObject obj)
        {
            // A null target returns false, the same as the registered default, instead of
            // throwing.
            if (obj is null) { return false; }
            return (bool)obj.GetValue(IsFlashingProperty);
        }

        /// <inheritdoc cref="IsFlashing"/>
        public static void SetIsFlashing(DependencyObject obj, bool value)
        {
            // A null target is ignored silently. Any other target goes through SetValue, which
            // raises the change callback on it.
            obj?.SetValue(IsFlashingProperty, value);
        }
        #endregion

        #region BulletColorBrush
        public static readonly DependencyProperty BulletColorBrushProperty = DependencyProperty.Register(
            nameof(BulletColorBrush),
            typeof(Brush),
            typeof(FlashableRadioButton),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// <para>Gets or sets the <see cref="Brush"/> the inner circle of the bullet is filled with.</para>
        /// </summary>
        public Brush BulletColorBrush
        {
            get => (Brush)GetValue(BulletColorBrushProperty);
            set => SetValue(BulletColorBrushProperty, value);
        }

        /// <inheritdoc cref="BulletColorBrush"/>
        public static Brush GetBulletColorBrush(DependencyObject obj)
        {
            // Unlike the other getters, a null target yields null rather than the DimGray default,
            // so the caller gets no brush at all.
            return (Brush)obj?.GetValue(BulletColorBrushProperty);
        }

        /// <inheritdoc cref="BulletColorBrush"/>
        public static void SetBulletColorBrush(DependencyObject obj, Brush value)
        {
            obj?.SetValue(BulletColorBrushProperty, value);
        }
        #endregion

        #region OutlineColorBrush
        public static readonly DependencyProperty OutlineColorBrushProperty = DependencyProperty.Register(
            nameof(OutlineColorBrush),
            typeof(Brush),
            typeof(FlashableRadioButton),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// <para>Gets or sets the <see cref="Brush"/> the outline of the bullet is filled with.</para>
        /// </summary>
        public Brush OutlineColorBrush
        {
            get => (Brush)GetValue(OutlineColorBrushProperty);
            set => SetValue(OutlineColorBrushProperty, value);
        }

        /// <inheritdoc cref="OutlineColorBrush"/>
        public static Brush GetOutlineColorBrush(DependencyObject obj)
        {
            return (Brush)obj?.GetValue(OutlineColorBrushProperty);
        }

        /// <inheritdoc cref="OutlineColorBrush"/>
        public static void SetOutlineColorBrush(DependencyObject obj, Brush value)
        {
            obj?.SetValue(OutlineColorBrushProperty, value);
        }
        #endregion

        #region BulletShape
        /// <summary>
        /// Besides redrawing, a new shape re-runs measure and arrange, because the bullet's size
        /// can change with it. Circle is the default and is also what GetBulletShape returns for a
        /// null target.
        /// </summary>
        public static readonly DependencyProperty BulletShapeProperty = DependencyProperty.Register(
            nameof(BulletShape),
            typeof(RadioButtonBulletShape),
            typeof(FlashableRadioButton),
            new FrameworkPropertyMetadata(RadioButtonBulletShape.Circle, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

        /// <summary>
        /// <para>Gets or sets the <see cref="RadioButtonBulletShape"/> of the radioButton.</para>
        /// </summary>
        public RadioButtonBulletShape BulletShape
        {
            get => (RadioButtonBulletShape)GetValue(BulletShapeProperty);
            set => SetValue(BulletShapeProperty, value);
        }

        /// <inheritdoc cref="BulletShape"/>
        public static RadioButtonBulletShape GetBulletShape(DependencyObject obj)
        {
            if (obj is null) { return RadioButtonBulletShape.Circle; }
            return (RadioButtonBulletShape)obj.GetValue(BulletShapeProperty);
        }

        /// <inheritdoc cref="BulletShape"/>
        public static void SetBulletShape(DependencyObject obj, RadioButtonBulletShape value)
        {
            obj?.SetValue(BulletShapeProperty, value);
        }
        #endregion

        #region HoverOpacity
        public static readonly DependencyProperty HoverOpacityProperty = DependencyProperty.Register(
            nameof(HoverOpacity),
            typeof(double),
            typeof(FlashableRadioButton),
            new FrameworkPropertyMetadata(0.3, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// <para>Gets or sets how much this <see cref="FlashableRadioButton"/> is highlighted when hovered.</para>
        /// <para>Opacity of 1.0 means not highlighted at all.</para>
        /// </summary>
        public double HoverOpacity
        {
            get => (double)GetValue(HoverOpacityProperty);
            set => SetValue(HoverOpacityProperty, value);
        }

        /// <inheritdoc cref="HoverOpacity"/>
        public static double GetHoverOpacity(DependencyObject obj)
        {
            // Falls back to 0.3, the registered default, when no target is given.
            if (obj is null) { return 0.3; }
            return (double)obj.GetValue(HoverOpacityProperty);
        }

        /// <inheritdoc cref="HoverOpacity"/>
        public static void SetHoverOpacity(DependencyObject obj, double value)
        {
            obj?.SetValue(HoverOpacityProperty, value);
        }
        #endregion

        #region HoverBackgroundFillColorBrush
        public static readonly DependencyProperty HoverBackgroundFillColorBrushProperty = DependencyProperty.Register(
            nameof(HoverBackgroundFillColorBrush),
            typeof(Brush),
            typeof(FlashableRadioButton),
            new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// <para>Gets or sets the <see cref="Brush"/> the background of the button is filled with--once hovered.</para>
        /// <para>Set to <see cref="Brushes.Transparent"/> to disable this feature.</para>
        /// </summary>
        public Brush HoverBackgroundFillColorBrush
        {
            get => (Brush)GetValue(HoverBackgroundFillColorBrushProperty);
            set => SetValue(HoverBackgroundFillColorBrushProperty, value);
        }

        /// <inheritdoc cref="HoverBackgroundFillColorBrush"/>
        public static Brush GetHoverBackgroundFillColorBrush(DependencyObject obj)
        {
            // A null target yields Transparent, which the summary names as the value that turns
            // the hover fill off.
            if (obj is null) { return Brushes.Transparent;}
            return (Brush)obj.GetValue(HoverBackgroundFillColorBrushProperty);
        }

        /// <inheritdoc cref="HoverBackgroundFillColorBrush"/>
        public static void SetHoverBackgroundFillColorBrush(DependencyObject obj, Brush value)
        {
            obj?.SetValue(HoverBackgroundFillColorBrushProperty, value);
        }
        #endregion


        /// <summary>
        /// Points DefaultStyleKey at this type so WPF looks up the theme style keyed by
        /// FlashableRadioButton. Without it the control would take RadioButton's template, which
        /// has no FlashingStates group, and every GoToState call here would change nothing.
        /// </summary>
        static FlashableRadioButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(FlashableRadioButton), new FrameworkPropertyMetadata(typeof(FlashableRadioButton)));
        }

        /// <summary>
        /// Checking a flashing button restarts its animation. GoToState does nothing when the group
        /// is already in the requested state, so stepping to NotFlashing first makes the jump back
        /// to Flashing begin the storyboard again. Both calls pass false, so no VisualTransition
        /// runs between them.
        /// </summary>
        protected override void OnChecked(RoutedEventArgs e)
        {
            base.OnChecked(e);

            if (this.IsFlashing)
            {
                VisualStateManager.GoToState(this, VISUAL_STATE_NOT_FLASHING, false);
                VisualStateManager.GoToState(this, VISUAL_STATE_FLASHING, false);
            }
        }

        /// <summary>
        /// This covers what OnChecked misses. Clicking a button that is already checked leaves
        /// IsChecked true, so no Checked event fires, but IsPressed still changes.
        /// </summary>
        protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsPressedChanged(e);

            // Acts only when IsPressed turns false. The restart depends only on IsFlashing, not on
            // IsChecked, so an unchecked button with IsFlashing set is also sent to Flashing.
            if (e.NewValue is bool isPressed && !isPressed)
            {
                if (this.IsFlashing)
                {
                    VisualStateManager.GoToState(this, VISUAL_STATE_NOT_FLASHING, false);
                    VisualStateManager.GoToState(this, VISUAL_STATE_FLASHING, false);
                }
            }
        }

        /// <summary>
        /// The target may be any DependencyObject set through SetIsFlashing, so elements that are
        /// not FrameworkElements are skipped. For the rest, the new value picks the state directly,
        /// without the NotFlashing bounce. For example, setting true to false while flashing enters
        /// NotFlashing at once, which stops the flash storyboard.
        /// </summary>
        private static void OnIsFlashingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element) 
            { 
                return; 
            }

            if (e.NewValue is not bool isFlashing)
            {
                return;
            }

            VisualStateManager.GoToState(element, isFlashing ? VISUAL_STATE_FLASHING : VISUAL_STATE_NOT_FLASHING, false);
        }
    }
}
