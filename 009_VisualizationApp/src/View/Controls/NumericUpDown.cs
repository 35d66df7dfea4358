using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CDE.MVVM.Command;
using Logging;

namespace Visualization.App.View.Controls
{
    [TemplatePart(Name = "PART_CaretDown", Type = typeof(RepeatButton))]
    [TemplatePart(Name = "PART_CaretUp", Type = typeof(RepeatButton))]
    [TemplatePart(Name = "PART_InputTextBox", Type = typeof(TextBox))]
    public class NumericUpDown : Control
    {
        #region private variables --------------------------------------

        private readonly RoutedUICommand _IncreaseValueCommand = new RoutedUICommand("Increase the value by one step.", "IncreaseValueCommand", typeof(NumericUpDown));
        private readonly RoutedUICommand _DecreaseValueCommand = new RoutedUICommand("Decrease the value by one step.", "DecreaseValueCommand", typeof(NumericUpDown));
        private readonly RoutedUICommand _UpdateValueStringCommand = new RoutedUICommand("Update the string representation of the value.", "UpdateValueStringCommand", typeof(NumericUpDown));
        private readonly RoutedUICommand _CancelPendingChangesCommand = new RoutedUICommand("Cancel the current input.", "CancelPendingChangesCommand", typeof(NumericUpDown));

        private const double DEFAULT_STEP_WIDTH = 1;
        private const int DEFAULT_DECIMALS = 1;

        private TextBox _InputTextBox;
        private RepeatButton _CaretUp;
        private RepeatButton _CaretDown;
        private bool _MouseWheelAttached;

        #endregion

        #region static base constructor --------------------------------

        static NumericUpDown()
        {
            // Override the metadata for the DefaultStyleKey property
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof( NumericUpDown ),
                new FrameworkPropertyMetadata( typeof( NumericUpDown ) )
              );
        }

        public NumericUpDown()
        {
        }

        #endregion

        #region synchronize input field with value ---------------------
        
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // Synchronize the TextBox with the value under all cimcumstances after the control has been loaded.
            // The reason for this is, that the dependency properties will be set before the control is fully initialized.
            this.Loaded += (sender, args) =>
            {
                // Property changes made before the template is applied find no text box to write
                // to. Invalidating Value after load re-runs CoerceValue and fills the text box
                // from the current value.
                this.InvalidateProperty(ValueProperty);
            };
        }

        #endregion

        #region event handler ------------------------------------------

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            // Focus given to the control itself is forwarded to the text box. This assumes the
            // template supplied PART_InputTextBox.
            this._InputTextBox.Focus();
            base.OnGotFocus(e);
        }

        #endregion

        #region overridden methods -------------------------------------

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this._InputTextBox = this.GetTemplateChild( "PART_InputTextBox" ) as TextBox;
            this._CaretUp = this.GetTemplateChild( "PART_CaretUp" ) as RepeatButton;
            this._CaretDown = this.GetTemplateChild( "PART_CaretDown" ) as RepeatButton;

            // A missing part is only logged. Everything below checks for null, except the
            // SelectContentOnFocus hookup.
            if ((this._InputTextBox == null) || (this._CaretUp == null) || (this._CaretDown == null))
            {
                Logger.Default().Warn("Did not resolved all parts for numeric up down control!");
            }

            // Commands and events are attached each time the template is applied. Control-level
            // command bindings and the mouse wheel handler are kept to a single instance.
            this.SetupCommands();

            this.SetupEvents();

            // Button states are computed here because OnValueChanged may have run before the
            // buttons existed.
            double currentValue = this.Value;
            bool isEnabledUp = currentValue < this.Maximum;
            bool isEnabledDown = currentValue > this.Minimum;

            if (this._CaretUp != null)
                this._CaretUp.IsEnabled = isEnabledUp;
            if (this._CaretDown != null)
                this._CaretDown.IsEnabled = isEnabledDown;

            if (this.SelectContentOnFocus)
            {
                // Handle the focus event of the input field to select its content.
                this._InputTextBox.GotFocus += SelectContent;
            }
        }

        private void SetupCommands()
        {
            if (this._CaretDown != null)
                this._CaretDown.Command = this._DecreaseValueCommand;
            if (this._CaretUp != null)
                this._CaretUp.Command = this._IncreaseValueCommand;

            // Drop bindings from an earlier template application before adding them again.
            foreach (var binding in this.CommandBindings.Cast<CommandBinding>()
                .Where(b => b.Command == this._IncreaseValueCommand || b.Command == this._DecreaseValueCommand
                    || b.Command == this._UpdateValueStringCommand || b.Command == this._CancelPendingChangesCommand)
                .ToList())
            {
                this.CommandBindings.Remove(binding);
            }

            // Add command bindings
            this.CommandBindings.Add(
              new CommandBinding(
                this._IncreaseValueCommand,
                (a, b) => IncreaseValue()
              )
            );
            this.CommandBindings.Add(
              new CommandBinding(
                this._DecreaseValueCommand,
                (a, b) => DecreaseValue()
              )
            );
            this.CommandBindings.Add(
              new CommandBinding(
                this._UpdateValueStringCommand,
                (a, b) =>
                {
                    // Enter confirms the text the same way losing focus does: it parses, clamps
                    // and assigns.
                    if (this._InputTextBox == null)
                        return;

                    // Try to get the value from the string representation.
                    double value = this.ParseValueString(this._InputTextBox.Text);
                    // Coerse the value to the boundaries.
                    this.CoerceValueToBounds(ref value);
                    this.Value = value;
                    // Reset the caret index to the end of the string
                    this._InputTextBox.CaretIndex = this._InputTextBox.Text.Length;

                    // When an EnterCommand is set, it replaces the focus move, so focus stays in
                    // the field.
                    if (this.EnterCommand != null)
                    {
                        this.EnterCommand.Execute(null);
                        return;
                    }

                    // Move the focus to next element
                    var tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                    var focusedElement = Keyboard.FocusedElement as UIElement;
                    if (focusedElement != null)
                    {
                        focusedElement.MoveFocus(tRequest);
                    }
                }
              )
            );
            this.CommandBindings.Add( // Add an undo command handler
              new CommandBinding(
                this._CancelPendingChangesCommand,
                (a, b) =>
                {
                    if (this._InputTextBox == null)
                        return;

                    // Undo the last change to text (e.g. changing the text with arrow up / down)
                    this._InputTextBox.Undo();
                    // Move focus away to prevent unnecessary input
                    var tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                    var focusedElement = Keyboard.FocusedElement as UIElement;
                    if (focusedElement != null)
                    {
                        focusedElement.MoveFocus(tRequest);
                    }
                }
              )
            );

            // Add input bindings
            if (this._InputTextBox != null)
            {
                this._InputTextBox.InputBindings.Add(
                  new KeyBinding(this._IncreaseValueCommand, new KeyGesture(Key.Up))
                );
                this._InputTextBox.InputBindings.Add(
                  new KeyBinding(this._DecreaseValueCommand, new KeyGesture(Key.Down))
                );
                // Enter is bound on the text box itself so it is handled there and does not
                // activate default buttons.
                this._InputTextBox.InputBindings.Add( // Make enter update the value, to avoid focus loss.
                  new KeyBinding(this._UpdateValueStringCommand, new KeyGesture(Key.Enter))
                );
                // This is read once when bindings are set up. Changing it afterwards does not add
                // or remove the Escape binding.
                if (!this.DisableEscapeBehaviour)
                {
                    this._InputTextBox.InputBindings.Add( // Make escape undo the last change
                      new KeyBinding(this._CancelPendingChangesCommand, new KeyGesture(Key.Escape))
                    );
                }
            }
        }

        private void SetupEvents()
        {
            // Handle the lost focus event of the input field to avoid loss of input.
            if (this._InputTextBox != null)
            {
                // Leaving the field commits the typed text. Unparsable text reverts to the current
                // Value.
                this._InputTextBox.LostFocus += (sender, args) =>
                {
                    double value = this.ParseValueString(this._InputTextBox.Text);
                    this.CoerceValueToBounds(ref value);
                    this.Value = value;
                };
            }

            if (this._MouseWheelAttached)
                return;
            this._MouseWheelAttached = true;

            // Handle the mouse wheel event to increase or decrease the value like keyboard input
            this.MouseWheel += (sender, args) =>
            {
                // One step is taken per wheel event whatever the Delta size. A zero Delta does
                // nothing.
                if (args.Delta > 0)
                {
                    this.IncreaseValue();
                }
                else if (args.Delta < 0)
                {
                    this.DecreaseValue();
                }
            };
        }

        #endregion

        #region dependency properties ---------------------------------

        public static readonly DependencyProperty EnforceBoundariesProperty =
          DependencyProperty.Register(
            "EnforceBoundaries",
            typeof( bool ),
            typeof( NumericUpDown ),
            new FrameworkPropertyMetadata( true )
          );

        /// <summary>
        /// Forces the control to respect the boundaries. This means the set
        /// value will be coerced so into the values determined by the Maximum
        /// and Minimum properties. It is still possible to set the Maximum
        /// an Minimum values to whatever you like.
        /// </summary>
        /// <remarks>Is set to true by default.</remarks>
        public bool EnforceBoundaries
        {
            get { return (bool)this.GetValue( EnforceBoundariesProperty ); }
            set { this.SetValue( EnforceBoundariesProperty, value ); }
        }

        public static readonly DependencyProperty DecimalsToShowProperty =
          DependencyProperty.Register(
            "DecimalsToShow",
            typeof( int ),
            typeof( NumericUpDown ),
            new PropertyMetadata(
              DEFAULT_DECIMALS,
              OnDecimalsToShowChanged,
              CoerceDecimalsToShow
            )
          );

        /// <summary>
        /// Indicates how many decimals should be shown in the input field.
        /// The underlying accuracy of the <see cref="Value"/> is not 
        /// influenced by this. Setting this property to a negative value will set it to 0.
        /// Setting a value above 28 has no effect, since this is the maximum decimals .NET supports.
        /// </summary>
        /// <remarks>The default value is 1.</remarks>
        public int DecimalsToShow
        {
            get { return (int)this.GetValue( DecimalsToShowProperty ); }
            set { this.SetValue( DecimalsToShowProperty, value ); }
        }

        private static void OnDecimalsToShowChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            // The callback is static, so the owning instance comes from the element argument. Any
            // other element type is ignored.
            if (!(element is NumericUpDown self))
                return;

            // Reset the value to set the decimals immediately.
            self.InvalidateProperty(ValueProperty);
        }

        private static object CoerceDecimalsToShow(DependencyObject element, object baseValue)
        {
            // A non-int base value falls back to the default of one decimal instead of throwing.
            if (!(baseValue is int value))
                return DEFAULT_DECIMALS;

            // Clamp the value to the range
            if (value < 0)
                value = 0;
            else if (value > 28)
                value = 28;

            return value;
        }

        public static readonly DependencyProperty StepWidthProperty =
          DependencyProperty.Register(
            "StepWidth",
            typeof( double ),
            typeof( NumericUpDown ),
            new PropertyMetadata( DEFAULT_STEP_WIDTH )
          );

        /// <summary>
        /// Gets or sets the step width by which the value is
        /// increased / decreased.
        /// </summary>
        /// <remarks>By default, it is set to 1.0.</remarks>
        public double StepWidth
        {
            get { return (double)this.GetValue( StepWidthProperty ); }
            set { this.SetValue( StepWidthProperty, value ); }
        }

        public static readonly DependencyProperty ValueProperty =
          DependencyProperty.Register(
            "Value",
            typeof( double ),
            typeof( NumericUpDown ),
            new PropertyMetadata(
              0.0,
              OnValueChanged,
              CoerceValue
            )
          );

        /// <summary>
        /// Gets or sets the current value of the control.
        /// </summary>
        /// <remarks>
        /// By default, this value is set to 0.0.
        /// You can control the minimal and maximal value by
        /// setting the Max- and MinimumProperty.
        /// </remarks>
        public double Value
        {
            get { return (double)this.GetValue( ValueProperty ); }
            set { this.SetValue( ValueProperty, value ); }
        }

        private static void OnValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            // The undo stack is reset on every value change, so Escape can only undo edits made
            // since the last value was set.
            if (!(element is NumericUpDown self) || !(e.NewValue is double))
                return;

            // An implicit binding to the value changed event, would aquire a reference onto 
            // the numeric up down control, which is very bad.
            // Therefore this is solved by clearing the undo stack manually on the event of changing the value.
            if (self._InputTextBox != null)
            {
                // Since we are on a single line, we just can disable and enable the stack.
                self._InputTextBox.UndoLimit = 0;
                // Setting the limit to 0 discards the stored undo units, and setting it back to 1
                // keeps at most one step of undo for the next edit.
                self._InputTextBox.UndoLimit = 1;
            }

            double value = (double)e.NewValue;

            // Refresh the status of the buttons
            bool isEnabledUp = value < self.Maximum;
            bool isEnabledDown = value > self.Minimum;

            if (self._CaretUp != null)
                self._CaretUp.IsEnabled = isEnabledUp;
            if (self._CaretDown != null)
                self._CaretDown.IsEnabled = isEnabledDown;
        }

        /// <summary>
        /// Coercion runs on every set and on InvalidateProperty, so it is also where the displayed
        /// text is rewritten. The value itself is returned unrounded: with DecimalsToShow = 1,
        /// setting 2.46 shows "2.5" but Value stays 2.46.
        /// </summary>
        private static object CoerceValue(DependencyObject element, object baseValue)
        {
            if (!(baseValue is double value) || !(element is NumericUpDown self))
                return 0.0;

            // NOTE:
            // A rounding to the amount of decimals would make sense here. But this led to stability issues.
            // So the value will be rounded only by converting it into a string.
            int decimals = self.DecimalsToShow;

            // Always update the text box according to the value
            if (self._InputTextBox != null)
            {
                // The text uses DefaultThreadCurrentUICulture, while ParseValueString reads with
                // InvariantCulture after mapping ',' to '.'. A decimal comma written here is
                // therefore read back as a point.
                self._InputTextBox.Text = value.ToString(
                  string.Format("F{0}", decimals), CultureInfo.DefaultThreadCurrentUICulture
                );
            }

            return value;
        }

        /// <summary>
        /// This clamps only when EnforceBoundaries is set. Otherwise, typed or lost-focus input may
        /// leave Value outside Minimum..Maximum.
        /// </summary>
        private void CoerceValueToBounds(ref double value)
        {
            // 'Round' up or down to the boundary, if enforce boundaries is set.
            if (this.EnforceBoundaries)
            {
                if (value < this.Minimum)
                    value = this.Minimum;
                else if (value > this.Maximum)
                    value = this.Maximum;
            }
        }

        private void IncreaseValue()
        {
            if (this._InputTextBox == null)
                return;

            // The step starts from the parsed text, not from Value, so a typed but unconfirmed
            // number is stepped directly.
            double value = this.ParseValueString(this._InputTextBox.Text);
            // The negated comparison also returns early when the parsed value is NaN, and it does
            // nothing when already above Maximum.
            if (!(value <= this.Maximum)) // Maximum has highest priority
                return;

            // Increase the value by adding the step width.
            value += this.StepWidth;

            // Ensure that the value doesn't exceed the boundaries.
            if (!(value <= this.Maximum))
                value = this.Maximum;

            // The result is clamped to Maximum even when EnforceBoundaries is false. For example,
            // with value 9.5, step 1 and Maximum 10, the result is 10.
            this.Value = value;
        }

        private void DecreaseValue()
        {
            if (this._InputTextBox == null)
                return;
            
            double value = this.ParseValueString(this._InputTextBox.Text);
            // This mirrors IncreaseValue: NaN or a value below Minimum stops the step, and the
            // result never goes under Minimum.
            if (!(value >= this.Minimum))
                return;

            // Decrease the value by subtracting the step width.
            value -= this.StepWidth;

            // Ensure that the value doesn't exceed the boundaries.
            if (!(value >= this.Minimum))
                value = this.Minimum;

            this.Value = value;
        }

        /// <summary>
        /// Empty or unparsable text falls back to the current Value, so bad input reverts instead
        /// of throwing.
        /// </summary>
        private double ParseValueString(string valueString)
        {
            if (string.IsNullOrEmpty(valueString))
                return this.Value;

            // Replace German decimal separator when using a US culture with dot separator
            valueString = valueString.Replace(',', '.');

            // No exponent or thousands styles are allowed, so "1e3" is rejected.
            if (!double.TryParse(valueString,
                    NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var value))
                return this.Value;

            return value;
        }

        public static readonly DependencyProperty MaximumProperty =
          DependencyProperty.Register(
            "Maximum",
            typeof( double ),
            typeof( NumericUpDown ),
            new PropertyMetadata(
              double.MaxValue,
              OnMaxValueChanged,
              CoerceMaxValue
            )
          );

        /// <summary>
        /// Gets or sets the maximum allowed value.
        /// </summary>
        /// <remarks>The default value of this property is <see cref="double.MaxValue"/></remarks>
        public double Maximum
        {
            get { return (double)this.GetValue( MaximumProperty ); }
            set { this.SetValue( MaximumProperty, value ); }
        }
        
        private static void OnMaxValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is double) || !(element is NumericUpDown self))
                return;

            double value = (double)e.NewValue;
            // Coerce the minimum value
            if (value < self.Minimum)
                self.Minimum = value;
            // Invalidate the actual value if outside the boundary
            if (value <= self.Value)
            {
                self.Value = value;
            }

            // Execute the coerce of the actual value
            value = self.Value;

            bool isEnabledUp = value < self.Maximum;
            bool isEnabledDown = value > self.Minimum;

            // Update button status
            if (self._CaretUp != null)
                self._CaretUp.IsEnabled = isEnabledUp;
            if (self._CaretDown != null)
                self._CaretDown.IsEnabled = isEnabledDown;
        }

        private static object CoerceMaxValue(DependencyObject element, object baseValue)
        {
            // Do not coerce anything
            return (double)baseValue;
        }

        public static readonly DependencyProperty MinimumProperty =
          DependencyProperty.Register(
            "Minimum",
            typeof( double ),
            typeof( NumericUpDown ),
            new PropertyMetadata(
              double.MinValue,
              OnMinValueChanged,
              CoerceMinValue
            )
          );

        /// <summary>
        /// Gets or sets the minimum allowed value.
        /// </summary>
        /// <remarks>The default value of this property is <see cref="double.MinValue"/></remarks>
        public double Minimum
        {
            get { return (double)this.GetValue( MinimumProperty ); }
            set { this.SetValue( MinimumProperty, value ); }
        }

        
        private static void OnMinValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is double) || !(element is NumericUpDown self))
                return;

            double value = (double)e.NewValue;
            // Coerce the maximum value
            if (value > self.Maximum)
                self.Maximum = value;
            // Invalidate the actual value if outside the boundary
            if (value >= self.Value)
            {
                self.Value = value;
            }

            // Execute the coerce of the actual value
            value = self.Value;

            // Update the buttons status
            bool isEnabledUp = value < self.Maximum;
            bool isEnabledDown = value > self.Minimum;

            if (self._CaretUp != null)
                self._CaretUp.IsEnabled = isEnabledUp;
            if (self._CaretDown != null)
                self._CaretDown.IsEnabled = isEnabledDown;
        }

        private static object CoerceMinValue(DependencyObject element, object baseValue)
        {
            // Do not coerce anything
            return (double)baseValue;
        }

        #endregion

        #region regular dependency properties --------------------------

        public static readonly DependencyProperty MinimumInputFieldWidthProperty =
          DependencyProperty.Register(
            "MinimumInputFieldWidth",
            typeof( double ),
            typeof( NumericUpDown ),
            new PropertyMetadata(
              0d
            )
          );

        /// <summary>
        /// Gets or sets the minimum input field width property.
        /// The width will not be smaller than this value.
        /// </summary>
        public double MinimumInputFieldWidth
        {
            get { return (double)this.GetValue( MinimumInputFieldWidthProperty ); }
            set { this.SetValue( MinimumInputFieldWidthProperty, value ); }
        }

        public static readonly DependencyProperty MaximumInputFieldWidthProperty =
          DependencyProperty.Register(
            "MaximumInputFieldWidth",
            typeof( double ),
            typeof( NumericUpDown ),
            new PropertyMetadata(
              10000d
            )
          );

        /// <summary>
        /// Gets or sets the maximum input field width property.
        /// The width will not exceed this value.
        /// </summary>
        public double MaximumInputFieldWidth
        {
            get { return (double)this.GetValue( MaximumInputFieldWidthProperty ); }
            set { this.SetValue( MaximumInputFieldWidthProperty, value ); }
        }

        public static readonly DependencyProperty SuffixContentProperty =
          DependencyProperty.Register(
            "SuffixContent",
            typeof( object ),
            typeof( NumericUpDown ),
            new PropertyMetadata( null )
          );

        /// <summary>
        /// Gets or sets the content of the suffix.
        /// </summary>
        public object SuffixContent
        {
            get { return this.GetValue( SuffixContentProperty ); }
            set { this.SetValue( SuffixContentProperty, value ); }
        }

        public static readonly DependencyProperty EnterCommandProperty =
          DependencyProperty.Register(
            "EnterCommand",
            typeof( IAsyncCommand ),
            typeof( NumericUpDown ),
            new PropertyMetadata( null) );

        /// <summary>
        /// Gets or sets a command which will be executed when the user presses the enter button.
        /// </summary>
        public IAsyncCommand EnterCommand
        {
            get { return (IAsyncCommand)this.GetValue( EnterCommandProperty ); }
            set { this.SetValue( EnterCommandProperty, value ); }
        }

        public static readonly DependencyProperty DisableEscapeBehaviourProperty =
          DependencyProperty.Register(
            "DisableEscapeBehaviour",
            typeof( bool ),
            typeof( NumericUpDown ),
            new PropertyMetadata( false ) );
        
        /// <summary>
        /// Indicates if the escape behaviour (clearing changes when the user presses escape) should be disabled.
        /// Is false by default.
        /// </summary>
        public bool DisableEscapeBehaviour
        {
            get { return (bool)this.GetValue( DisableEscapeBehaviourProperty ); }
            set { this.SetValue( DisableEscapeBehaviourProperty, value ); }
        }

        public static readonly DependencyProperty SelectContentOnFocusProperty =
          DependencyProperty.Register(
            "SelectContentOnFocus",
            typeof( bool ),
            typeof( NumericUpDown ),
            new PropertyMetadata( true )
          );

        /// <summary>
        /// Indicates if the input field should automatically select the content once having focus.
        /// </summary>
        public bool SelectContentOnFocus
        {
            get { return (bool)this.GetValue( SelectContentOnFocusProperty ); }
            set { this.SetValue( SelectContentOnFocusProperty, value ); }
        }

        #endregion

        #region misc ---------------------------------------------------

        /// <summary>
        /// Moves the focus onto the input field and selects its content.
        /// </summary>
        public void FocusAndSelect()
        {
            if (this._InputTextBox == null)
                return;

            // Move the caret to some endless position
            this._InputTextBox.CaretIndex = int.MaxValue;
            // Set new focus
            Keyboard.Focus(this._InputTextBox);
            // Select all contents
            this._InputTextBox.SelectAll();
        }

        /// <summary>
        /// Selects the content of the input field.
        /// </summary>
        public void SelectContent(object sender, RoutedEventArgs e)
        {
            this._InputTextBox?.SelectAll();
        }

        #endregion
    }
}
