/*
 * Provides a WPF templated control for entering a time of day stored as TotalMinutes, the minutes
 * since midnight from 0 up to 24:00. It uses two text boxes for hour and minute and, in 12-hour
 * cultures, an AM/PM combo box. OnApplyTemplate resolves the parts and wires key bindings,
 * commands, focus-loss and mouse-wheel handlers. Every user edit goes through ParseValueString and
 * then CoerceValueToBounds before being assigned to TotalMinutes. The coerce callback of
 * TotalMinutes writes the hour, minute and AM/PM fields back, so it is the only place that renders
 * the value. Minimum, Maximum and UiCulture keep the value, the caret buttons and the 12/24-hour
 * layout consistent.
 */
using Common.Util;
using Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Visualization.App.View.Controls
{
    [TemplatePart(Name = "PART_CaretDownRepeatButton", Type = typeof(RepeatButton))]
    [TemplatePart(Name = "PART_InputTextBoxMinute", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_InputComboBoxAmPm", Type = typeof(ComboBox))]
    [TemplatePart(Name = "PART_CaretUpRepeatButton", Type = typeof(RepeatButton))]
    [TemplatePart(Name = "PART_InputTextBoxHour", Type = typeof(TextBox))]
    public class TimeInputBox : Control
    {
        /// <summary>
        /// Minutes per hour. Besides being the default major step, this constant converts between
        /// hours and minutes in CoerceValue, ParseValueString and SetAmPmSelection, independent of
        /// the StepWidthMajor property.
        /// </summary>
        private const int DefaultStepWidthMajor = 60;
        private const int DefaultStepWidthMinor = 10;
        private const int DefaultMinValue = 0;
        /// <summary>
        /// 24 * 60 + 0 = 1440, so the upper limit is 24:00 inclusive, and CoerceMaxValue never lets
        /// Maximum exceed it.
        /// </summary>
        private const int DefaultMaxValue = (24 * DefaultStepWidthMajor) + DefaultMinValue;

        /// <summary>
        /// The template parts stay null until OnApplyTemplate runs, and they stay null if the
        /// template lacks them, so most members check for null first.
        /// </summary>
        private TextBox _InputTextBoxHour;
        private TextBox _InputTextBoxMinute;
        private ComboBox _InputComboBoxAmPm;
        /// <summary>
        /// The repeat buttons are optional parts: the control works without them, and only their
        /// IsEnabled state and command are set when they exist.
        /// </summary>
        private RepeatButton _CaretUpRepeatButton;
        private RepeatButton _CaretDownRepeatButton;
        /// <summary>
        /// Set once the control-level MouseWheel handler has been added, so repeated template
        /// applications on the same instance do not stack handlers.
        /// </summary>
        private bool _MouseWheelAttached;

        /// <summary>
        /// The default comes from CultureInfo.DefaultThreadCurrentUICulture as read when the
        /// property is registered; changes run OnUiCultureChanged.
        /// </summary>
        public static readonly DependencyProperty UiCultureProperty = DependencyProperty.Register(
            nameof(UiCulture), typeof(CultureInfo), typeof(TimeInputBox), new PropertyMetadata(CultureInfo.DefaultThreadCurrentUICulture, OnUiCultureChanged));

        #region public string TimeSeparator

        /// <summary>
        /// Read-only to callers: only UpdateAmPmSelectionProperties writes it, through the key,
        /// with the culture's separator or ":" when that is blank.
        /// </summary>
        private static readonly DependencyPropertyKey TimeSeparatorPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(TimeSeparator), typeof(string), typeof(TimeInputBox), new FrameworkPropertyMetadata(":"));

        public static readonly DependencyProperty TimeSeparatorProperty = TimeSeparatorPropertyKey.DependencyProperty;

        #endregion

        #region public bool Is24HourCulture

        /// <summary>
        /// Read-only to callers and set from UiCulture. It switches both ParseValueString and
        /// CoerceValue between the 0–24 hour format and the 1–12 hour plus AM/PM format.
        /// </summary>
        private static readonly DependencyPropertyKey Is24HourCulturePropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(Is24HourCulture), typeof(bool), typeof(TimeInputBox), new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty Is24HourCultureProperty = Is24HourCulturePropertyKey.DependencyProperty;

        #endregion

        /// <summary>
        /// Consulted only by CoerceValueToBounds, that is, on typed input and AM/PM changes; the
        /// step methods clamp to Minimum and Maximum regardless of this flag.
        /// </summary>
        public static readonly DependencyProperty EnforceBoundariesProperty =
            DependencyProperty.Register(nameof(EnforceBoundaries), typeof(bool), typeof(TimeInputBox), new FrameworkPropertyMetadata(true));

        /// <summary>
        /// Step widths are in minutes, and the step methods snap values to multiples of them; both
        /// are used as divisors there.
        /// </summary>
        public static readonly DependencyProperty StepWidthMajorProperty =
            DependencyProperty.Register(nameof(StepWidthMajor), typeof(int), typeof(TimeInputBox), new PropertyMetadata(DefaultStepWidthMajor));

        public static readonly DependencyProperty StepWidthMinorProperty =
            DependencyProperty.Register(nameof(StepWidthMinor), typeof(int), typeof(TimeInputBox), new PropertyMetadata(DefaultStepWidthMinor));

        /// <summary>
        /// CoerceValue runs on each assignment and, as a side effect, rewrites the text fields;
        /// OnValueChanged then refreshes the undo buffers and the caret buttons.
        /// </summary>
        public static readonly DependencyProperty TotalMinutesProperty = DependencyProperty.Register(
            nameof(TotalMinutes), typeof(int), typeof(TimeInputBox), new PropertyMetadata(DefaultMinValue, OnValueChanged, CoerceValue));

        /// <summary>
        /// Capped at 1440 by CoerceMaxValue; raising it never changes TotalMinutes, but lowering it
        /// below the value pulls the value down.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(int), typeof(TimeInputBox), new PropertyMetadata(DefaultMaxValue, OnMaxValueChanged, CoerceMaxValue));

        /// <summary>
        /// Floored at 0 by CoerceMinValue; raising it to or above the value pushes the value up in
        /// OnMinValueChanged.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(int), typeof(TimeInputBox), new PropertyMetadata(DefaultMinValue, OnMinValueChanged, CoerceMinValue));

        /// <summary>
        /// When set, Enter executes this command instead of moving focus to the next element.
        /// </summary>
        public static readonly DependencyProperty EnterCommandProperty = DependencyProperty.Register(
            nameof(EnterCommand), typeof(CDE.MVVM.Command.IAsyncCommand), typeof(TimeInputBox), new PropertyMetadata(null));

        /// <summary>
        /// Read only in SetupCommands, so it must be set before the template is applied for Escape
        /// to stay unbound.
        /// </summary>
        public static readonly DependencyProperty DisableEscapeBehaviourProperty = DependencyProperty.Register(
            nameof(DisableEscapeBehaviour), typeof(bool), typeof(TimeInputBox), new PropertyMetadata(false));

        /// <summary>
        /// Read only in OnApplyTemplate to decide whether the GotFocus handlers are attached; later
        /// changes do not add or remove them.
        /// </summary>
        public static readonly DependencyProperty SelectContentOnFocusProperty = DependencyProperty.Register(
            nameof(SelectContentOnFocus), typeof(bool), typeof(TimeInputBox), new PropertyMetadata(true));

        #region Command setup

        /// <summary>
        /// The commands are per-instance objects handled by this control's own CommandBindings and
        /// raised by the key bindings on the text boxes and by the repeat buttons.
        /// </summary>
        private readonly RoutedUICommand _IncreaseValueMajorCommand = new RoutedUICommand("Increase the value by a major step.", "IncreaseValueMajorCommand", typeof(TimeInputBox));
        private readonly RoutedUICommand _IncreaseValueMinorCommand = new RoutedUICommand("Increase the value by a minor step.", "IncreaseValueMinorCommand", typeof(TimeInputBox));
        private readonly RoutedUICommand _DecreaseValueMajorCommand = new RoutedUICommand("Decrease the value by a major step.", "DecreaseValueMajorCommand", typeof(TimeInputBox));
        private readonly RoutedUICommand _DecreaseValueMinorCommand = new RoutedUICommand("Decrease the value by a major step.", "DecreaseValueMajorCommand", typeof(TimeInputBox));
        private readonly RoutedUICommand _UpdateValueStringCommand = new RoutedUICommand("Update the string representation of the value.", "UpdateValueStringCommand", typeof(TimeInputBox));
        private readonly RoutedUICommand _CancelPendingChangesCommand = new RoutedUICommand("Cancel the current input.", "CancelPendingChangesCommand", typeof(TimeInputBox));

        #endregion Command setup

        /// <summary>
        /// Common constructor; called by XAML and C#.
        /// </summary>
        public TimeInputBox()
        {
        }

        /// <summary>
        /// Static initializer; called automatically before the first instance is created or any static members are referenced.
        /// </summary>
        static TimeInputBox()
        {
            // Makes the control pick up the theme style keyed by its own type, which is where the
            // PART_ template comes from.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(TimeInputBox),
                new FrameworkPropertyMetadata(typeof(TimeInputBox)));
        }

        #region Loaded Overrides

        protected override void OnInitialized(EventArgs e)
        {
            // The Loaded handler is registered here, once per instance, but it runs on every
            // Loaded event, including when the control is re-added to the visual tree.
            base.OnInitialized(e);

            // Only the "OnLoaded" event has the correct data for the case when no previous value was present.
            Loaded += (sender, args) =>
            {
                // Invalidating re-runs CoerceValue now that the template parts exist, so the text
                // fields get filled even when TotalMinutes never changed from its default.
                InvalidateProperty(TotalMinutesProperty);
            };
        }

        /// <summary>
        /// Capture keyboard focus and forward it to internal elements.
        /// </summary>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            // Focus is forwarded only when the control itself receives it, so focus that lands
            // directly on the minute box or combo box is left where it is.
            if (e.OriginalSource == this)
                _InputTextBoxHour?.Focus();

            base.OnGotFocus(e);
        }

        /// <summary>
        /// Request parts.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // `as` yields null for a missing or wrongly typed part, and the check below handles
            // that case.
            _InputTextBoxHour = GetTemplateChild("PART_InputTextBoxHour") as TextBox;
            _InputTextBoxMinute = GetTemplateChild("PART_InputTextBoxMinute") as TextBox;
            _InputComboBoxAmPm = GetTemplateChild("PART_InputComboBoxAmPm") as ComboBox;

            _CaretUpRepeatButton = GetTemplateChild("PART_CaretUpRepeatButton") as RepeatButton;
            _CaretDownRepeatButton = GetTemplateChild("PART_CaretDownRepeatButton") as RepeatButton;

            // Without all three input parts nothing is wired up: no commands, events or culture
            // setup, so the control then shows its template without reacting to input.
            if (_InputTextBoxHour == null || _InputTextBoxMinute == null || _InputComboBoxAmPm == null)
            {
                Logger.Default().Fatal("Did not resolved all parts for time input control!");
                return;
            }

            // Maximum number of characters
            _InputTextBoxHour.MaxLength = 2;
            // A two-character limit also drives the auto-advance in InputTextBox_KeyUp.
            _InputTextBoxMinute.MaxLength = 2;

            // Inputs
            _InputTextBoxHour.KeyUp += InputTextBox_KeyUp;
            // KeyUp rather than a text-change event is used, so the check runs after the typed
            // character is already in Text.
            _InputTextBoxMinute.KeyUp += InputTextBox_KeyUp;

            SetupCommands();
            SetupEvents();

            // This runs here because calls made by OnUiCultureChanged before the template existed
            // returned early without a combo box.
            UpdateAmPmSelectionProperties();

            // Initial caret-button state: OnValueChanged handles later changes, but applying a
            // template does not change TotalMinutes. For example, with value 1440 and Maximum
            // 1440, the up button starts disabled.
            var value = TotalMinutes;

            bool isEnabledMax = value < Maximum;
            bool isEnabledMin = value > Minimum;

            if (_CaretUpRepeatButton != null)
                _CaretUpRepeatButton.IsEnabled = isEnabledMax;

            if (_CaretDownRepeatButton != null)
                _CaretDownRepeatButton.IsEnabled = isEnabledMin;

            // Handle auto-select on focus
            if (SelectContentOnFocus)
            {
                // The same handler serves both boxes; SelectContent inspects keyboard focus rather
                // than the sender.
                _InputTextBoxHour.GotFocus += SelectContent;
                _InputTextBoxMinute.GotFocus += SelectContent;
            }
        }

        /// <summary>
        /// Skip to the next field if all characters are entered.
        /// </summary>
        /// <param name="sender">The affected TextBox.</param>
        /// <param name="e">Ignored.</param>
        private void InputTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            var textBox = sender as TextBox;

            if (textBox == null)
                return;

            // Advances only when the box is full and the caret is at its end. For example, typing
            // "0" then "9" into the hour box gives length 2 with the caret at 2, so focus moves
            // on, while editing the first digit of "09" leaves the caret at 1 and does not jump.
            // Moving focus raises LostFocus, which commits the value.
            if (textBox.MaxLength == textBox.Text.Length && textBox.CaretIndex == textBox.Text.Length)
            {
                var element = ((e.OriginalSource as FrameworkElement) as UIElement);

                // The event is marked handled even when no element can be found to move focus
                // from.
                e.Handled = true;

                if (element == null)
                    return;

                element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        [SuppressMessage("ReSharper", "UseObjectOrCollectionInitializer")]
        private void SetupCommands()
        {
            // The repeat buttons always step by the minor width; major steps are reachable only
            // through the hour box's arrow keys and mouse wheel.
            if (_CaretDownRepeatButton != null)
                _CaretDownRepeatButton.Command = _DecreaseValueMinorCommand;

            if (_CaretUpRepeatButton != null)
                _CaretUpRepeatButton.Command = _IncreaseValueMinorCommand;

            // Bind major step commands
            CommandBindings.Add(new CommandBinding(_IncreaseValueMajorCommand, (a, b) => { IncreaseValueMajor(); }));
            CommandBindings.Add(new CommandBinding(_DecreaseValueMajorCommand, (a, b) => { DecreaseValueMajor(); }));

            // Bind minor step commands
            CommandBindings.Add(new CommandBinding(_IncreaseValueMinorCommand, (a, b) => { IncreaseValueMinor(); }));
            CommandBindings.Add(new CommandBinding(_DecreaseValueMinorCommand, (a, b) => { DecreaseValueMinor(); }));

            // Bind value update
            CommandBindings.Add(new CommandBinding(_UpdateValueStringCommand, (a, b) =>
            {
                if (_InputTextBoxHour == null || _InputTextBoxMinute == null || _InputComboBoxAmPm == null)
                    return;

                // Parses the current texts, not TotalMinutes, so uncommitted typing is committed
                // here; unparsable input falls back to the current value.
                var newValue = ParseValueString(_InputTextBoxHour.Text, _InputTextBoxMinute.Text, _InputComboBoxAmPm.SelectedIndex);

                CoerceValueToBounds(ref newValue);

                TotalMinutes = newValue;

                // Assigning TotalMinutes rewrites the texts through CoerceValue, so the caret of
                // the focused box is put back at its end.
                if (_InputTextBoxHour.IsKeyboardFocused)
                {
                    _InputTextBoxHour.CaretIndex = _InputTextBoxHour.Text.Length;
                }
                else if (_InputTextBoxMinute.IsKeyboardFocused)
                {
                    _InputTextBoxMinute.CaretIndex = _InputTextBoxMinute.Text.Length;
                }

                // The command is executed with a null parameter and without a CanExecute check;
                // focus stays put in that case.
                if (EnterCommand != null)
                    ((ICommand)EnterCommand).Execute(null);
                else
                {
                    var request = new TraversalRequest(FocusNavigationDirection.Next);
                    // Moving focus raises LostFocus on the box, which parses the same texts again
                    // and assigns the same value.
                    if (Keyboard.FocusedElement is UIElement keyboardFocus)
                        keyboardFocus.MoveFocus(request);
                }
            }));

            // Bind text cancelation
            CommandBindings.Add(new CommandBinding(_CancelPendingChangesCommand, (a, b) =>
            {
                if (_InputTextBoxHour == null || _InputTextBoxMinute == null)
                    return;

                if (_InputTextBoxHour.IsKeyboardFocused)
                {
                    // OnValueChanged clears the undo stack on every commit, so Undo reverts only
                    // the typing done since the last committed value.
                    _InputTextBoxHour.Undo();
                }
                else if (_InputTextBoxMinute.IsKeyboardFocused)
                {
                    _InputTextBoxMinute.Undo();
                }

                // After the undo, moving focus triggers LostFocus, which commits the restored
                // text.
                var request = new TraversalRequest(FocusNavigationDirection.Next);
                if (Keyboard.FocusedElement is UIElement keyboardFocus)
                    keyboardFocus.MoveFocus(request);
            }));

            if (_InputTextBoxHour != null)
            {
                // Bind keys on texbox elements
                _InputTextBoxHour.InputBindings.Add(new KeyBinding(_IncreaseValueMajorCommand, new KeyGesture(Key.Up)));
                _InputTextBoxHour.InputBindings.Add(new KeyBinding(_DecreaseValueMajorCommand, new KeyGesture(Key.Down)));

                // Bind re-mapped enter command
                _InputTextBoxHour.InputBindings.Add(new KeyBinding(_UpdateValueStringCommand, new KeyGesture(Key.Enter)));

                // Bind undo
                if (!DisableEscapeBehaviour)
                    _InputTextBoxHour.InputBindings.Add(new KeyBinding(_CancelPendingChangesCommand, new KeyGesture(Key.Escape)));
            }

            if (_InputTextBoxMinute != null)
            {
                // Bind keys on texbox elements
                _InputTextBoxMinute.InputBindings.Add(new KeyBinding(_IncreaseValueMinorCommand, new KeyGesture(Key.Up)));
                _InputTextBoxMinute.InputBindings.Add(new KeyBinding(_DecreaseValueMinorCommand, new KeyGesture(Key.Down)));

                // Bind re-mapped enter command
                _InputTextBoxMinute.InputBindings.Add(new KeyBinding(_UpdateValueStringCommand, new KeyGesture(Key.Enter)));

                // Bind undo
                if (!DisableEscapeBehaviour)
                    _InputTextBoxMinute.InputBindings.Add(new KeyBinding(_CancelPendingChangesCommand, new KeyGesture(Key.Escape)));
            }
        }

        /// <summary>
        /// Bind events for mouse inputs.
        /// </summary>
        private void SetupEvents()
        {
            // OnApplyTemplate calls this only after verifying all three input parts, which is why
            // the combo box below is used without its own null check.
            if (_InputTextBoxHour != null && _InputTextBoxMinute != null)
            {
                _InputTextBoxHour.LostFocus += (sender, args) =>
                {
                    // Each focus-loss handler commits all three fields together, so leaving any
                    // field re-evaluates the whole time.
                    var newValue = ParseValueString(_InputTextBoxHour.Text, _InputTextBoxMinute.Text, _InputComboBoxAmPm.SelectedIndex);

                    CoerceValueToBounds(ref newValue);

                    TotalMinutes = newValue;
                };

                _InputTextBoxMinute.LostFocus += (sender, args) =>
                {
                    var newValue = ParseValueString(_InputTextBoxHour.Text, _InputTextBoxMinute.Text, _InputComboBoxAmPm.SelectedIndex);

                    CoerceValueToBounds(ref newValue);

                    TotalMinutes = newValue;
                };

                _InputComboBoxAmPm.LostFocus += (sender, args) =>
                {
                    var newValue = ParseValueString(_InputTextBoxHour.Text, _InputTextBoxMinute.Text, _InputComboBoxAmPm.SelectedIndex);

                    CoerceValueToBounds(ref newValue);

                    TotalMinutes = newValue;
                };

                // This also fires on programmatic changes of SelectedIndex from CoerceValue,
                // SetAmPmSelection and Items.Clear. During Items.Clear the index is -1, so
                // ParseValueString returns TotalMinutes unchanged.
                _InputComboBoxAmPm.SelectionChanged += (sender, args) =>
                {
                    var newValue = ParseValueString(_InputTextBoxHour.Text, _InputTextBoxMinute.Text, _InputComboBoxAmPm.SelectedIndex);

                    CoerceValueToBounds(ref newValue);

                    TotalMinutes = newValue;
                };

                // Change value of the respective element on mouse wheel
                _InputTextBoxHour.MouseWheel += (sender, args) =>
                {
                    // A zero Delta leaves the event unhandled and changes nothing.
                    if (args.Delta > 0)
                    {
                        // Marking the event handled prevents the control-level wheel handler below
                        // from applying a second, minor step.
                        args.Handled = true;

                        IncreaseValueMajor();
                    }
                    else if (args.Delta < 0)
                    {
                        args.Handled = true;

                        DecreaseValueMajor();
                    }
                };

                _InputTextBoxMinute.MouseWheel += (sender, args) =>
                {
                    if (args.Delta > 0)
                    {
                        args.Handled = true;

                        IncreaseValueMinor();
                    }
                    else if (args.Delta < 0)
                    {
                        args.Handled = true;

                        DecreaseValueMinor();
                    }
                };
            }

            // A reapplied template must not add a second control-level wheel handler.
            if (_MouseWheelAttached)
                return;
            _MouseWheelAttached = true;

            // This covers wheel input over the rest of the control, such as the combo box or the
            // repeat buttons, and always steps by the minor width.
            MouseWheel += (sender, args) =>
            {
                // The per-box wheel handlers have already applied their own step and marked the
                // event handled.
                if (args.Handled)
                    return;

                if (args.Delta > 0)
                {
                    IncreaseValueMinor();
                }
                else if (args.Delta < 0)
                {
                    DecreaseValueMinor();
                }
            };
        }

        #endregion Loaded Overrides

        #region Dependency property handlers

        #region UiCulture

        public CultureInfo UiCulture
        {
            get { return (CultureInfo)GetValue(UiCultureProperty); }
            set { SetValue(UiCultureProperty, value); }
        }

        private static void OnUiCultureChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            // Only the AM/PM layout is refreshed here; the hour text is reformatted the next time
            // TotalMinutes is coerced.
            if (element is TimeInputBox timeInputBox)
                timeInputBox.UpdateAmPmSelectionProperties();
        }

        private void UpdateAmPmSelectionProperties()
        {
            // Before the template is applied there is nothing to configure; OnApplyTemplate calls
            // this method again.
            if (_InputComboBoxAmPm == null)
                return;

            var culture = UiCulture;

            var timeSeparator = culture.DateTimeFormat.TimeSeparator;

            if (String.IsNullOrWhiteSpace(timeSeparator))
                timeSeparator = ":";

            TimeSeparator = timeSeparator;

            // The 12/24-hour decision comes from the Is24HourCulture extension on the culture and
            // is stored in the read-only property that parsing and formatting use.
            var is24HourCuture = culture.Is24HourCulture();

            Is24HourCulture = is24HourCuture;

            if (is24HourCuture)
            {
                // In 24-hour mode the combo box is only hidden. Its items may remain, but
                // ParseValueString ignores the selection when Is24HourCulture is true.
                _InputComboBoxAmPm.Visibility = Visibility.Collapsed;
            }
            else
            {
                _InputComboBoxAmPm.Visibility = Visibility.Visible;

                var amText = culture.DateTimeFormat.AMDesignator;
                var pmText = culture.DateTimeFormat.PMDesignator;

                // Index 0 is always AM and index 1 is always PM, which ParseValueString,
                // CoerceValue and SetAmPmSelection all rely on.
                _InputComboBoxAmPm.IsEditable = false;
                _InputComboBoxAmPm.Items.Clear();
                _InputComboBoxAmPm.Items.Add(amText);
                _InputComboBoxAmPm.Items.Add(pmText);

                // Rebuilding the items clears the selection, so it is set again from the current
                // value.
                SetAmPmSelection();
            }
        }

        private void SetAmPmSelection()
        {
            // Nothing is selected until both designators exist, which only happens in 12-hour
            // mode.
            if (_InputComboBoxAmPm == null || _InputComboBoxAmPm.Items.Count < 2)
                return;

            // 12 * 60 = 720 minutes, so values below noon select AM and 720 or more select PM;
            // 24:00 selects AM, as CoerceValue shows it.
            _InputComboBoxAmPm.SelectedIndex = TotalMinutes % (24 * DefaultStepWidthMajor) < 12 * DefaultStepWidthMajor ? 0 : 1;
        }

        public string TimeSeparator
        {
            get => (string)GetValue(TimeSeparatorProperty);
            // The protected setters go through the property keys, so only this class and
            // subclasses can change these values.
            protected set => SetValue(TimeSeparatorPropertyKey, value);
        }

        public bool Is24HourCulture
        {
            get { return (bool)GetValue(Is24HourCultureProperty); }
            protected set { SetValue(Is24HourCulturePropertyKey, value); }
        }

        #endregion

        public bool EnforceBoundaries
        {
            get { return (bool)GetValue(EnforceBoundariesProperty); }
            set { SetValue(EnforceBoundariesProperty, value); }
        }

        public int StepWidthMajor
        {
            get { return (int)GetValue(StepWidthMajorProperty); }
            set { SetValue(StepWidthMajorProperty, value); }
        }

        public int StepWidthMinor
        {
            get { return (int)GetValue(StepWidthMinorProperty); }
            set { SetValue(StepWidthMinorProperty, value); }
        }

        public int TotalMinutes
        {
            get { return (int)GetValue(TotalMinutesProperty); }
            set { SetValue(TotalMinutesProperty, value); }
        }

        /// <summary>
        /// Runs after CoerceValue has already rewritten the texts for the new value.
        /// </summary>
        private static void OnValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (!(element is TimeInputBox) || !(e.NewValue is int))
                return;

            var timeInputBox = (TimeInputBox)element;

            if (timeInputBox._InputTextBoxHour != null)
            {
                // Dropping UndoLimit to 0 discards the undo history, which includes the text just
                // written by CoerceValue. Restoring it to 1 means Escape can undo only the latest
                // user edit.
                timeInputBox._InputTextBoxHour.UndoLimit = 0;
                timeInputBox._InputTextBoxHour.UndoLimit = 1;
            }

            if (timeInputBox._InputTextBoxMinute != null)
            {
                timeInputBox._InputTextBoxMinute.UndoLimit = 0;
                timeInputBox._InputTextBoxMinute.UndoLimit = 1;
            }

            var value = (int)e.NewValue;

            // For example, with Minimum 0, Maximum 1440 and a new value of 0, the up button is
            // enabled and the down button disabled.
            bool isEnabledMax = value < timeInputBox.Maximum;
            bool isEnabledMin = value > timeInputBox.Minimum;

            if (timeInputBox._CaretUpRepeatButton != null)
                timeInputBox._CaretUpRepeatButton.IsEnabled = isEnabledMax;

            if (timeInputBox._CaretDownRepeatButton != null)
                timeInputBox._CaretDownRepeatButton.IsEnabled = isEnabledMin;
        }

        /// <summary>
        /// Does not clamp to Minimum or Maximum: apart from turning a non-int into 0, it returns
        /// the minutes unchanged, and its real job is to render them into the template parts.
        /// </summary>
        private static object CoerceValue(DependencyObject element, object baseValue)
        {
            if (!(baseValue is int) || !(element is TimeInputBox))
                return 0;

            var timeInputBox = (TimeInputBox)element;
            var minutes = (int)baseValue;

            // Before the template is applied, nothing is rendered; the Loaded handler
            // re-invalidates later so this runs again with the parts present.
            if (timeInputBox._InputTextBoxHour != null)
            {
                var hours = minutes / DefaultStepWidthMajor;

                // In 24-hour mode the hour is always two digits, so 1440 shows as "24" and "00".
                var format = "D2";

                if (!timeInputBox.Is24HourCulture)
                {
                    // Strip time parts to get hour of the day
                    format = "#0";

                    // 24:00 is the midnight that ends the day, so it shows as 12 AM.
                    bool isAm = hours % 24 < 12;

                    if (timeInputBox._InputComboBoxAmPm?.Items.Count >= 2)
                        timeInputBox._InputComboBoxAmPm.SelectedIndex = isAm ? 0 : 1;

                    if (!isAm)
                        hours -= 12;

                    if (hours % 12 == 0)
                        hours = 12;
                }

                timeInputBox._InputTextBoxHour.Text = hours.ToString(format, CultureInfo.InvariantCulture);
            }

            if (timeInputBox._InputTextBoxMinute != null)
            {
                // The minute part is the remainder after whole hours: 810 % 60 = 30, which shows
                // as "30".
                var diffMinutes = minutes % DefaultStepWidthMajor;

                timeInputBox._InputTextBoxMinute.Text = diffMinutes.ToString("D2", CultureInfo.InvariantCulture);
            }

            return minutes;
        }

        /// <summary>
        /// Applies only to parsed user input. For example, with Minimum 480 and "07:00" typed, 420
        /// becomes 480; with EnforceBoundaries off, 420 is stored as is.
        /// </summary>
        private void CoerceValueToBounds(ref int value)
        {
            if (!EnforceBoundaries)
                return;

            if (value < Minimum)
            {
                value = Minimum;
            }
            else if (value > Maximum)
            {
                value = Maximum;
            }
        }

        #endregion Dependency property handlers

        #region Value manipulations

        private void IncreaseValueMajor()
        {
            if (_InputTextBoxHour == null || _InputTextBoxMinute == null || _InputComboBoxAmPm == null)
                return;

            // Steps from what is currently typed, not from TotalMinutes, so a pending edit becomes
            // the base of the step.
            var hourValueString = _InputTextBoxHour.Text;
            var minuteValueString = _InputTextBoxMinute.Text;
            var amPmValue = _InputComboBoxAmPm.SelectedIndex;
            var value = ParseValueString(hourValueString, minuteValueString, amPmValue);

            // A value exactly at Maximum passes this check and is then clamped back to Maximum, so
            // the value stays unchanged.
            if (value > Maximum)
                return;

            var stepWidth = StepWidthMajor;

            // Snaps up to the next multiple of the step. For example, with a step of 60, 420
            // (7:00) becomes 480 and 425 (7:05) becomes 485 - 5 = 480.
            if (value % stepWidth == 0)
            {
                value += stepWidth;
            }
            else
            {
                value += stepWidth;
                value -= value % stepWidth;
            }

            if (value > Maximum)
                value = Maximum;

            TotalMinutes = value;

            // The assignment above rewrote the text through CoerceValue, so the focused box's
            // content is selected again.
            SelectCurrentTextBox();
        }

        private void IncreaseValueMinor()
        {
            if (_InputTextBoxHour == null || _InputTextBoxMinute == null || _InputComboBoxAmPm == null)
                return;

            var hourValueString = _InputTextBoxHour.Text;
            var minuteValueString = _InputTextBoxMinute.Text;
            var amPmValue = _InputComboBoxAmPm.SelectedIndex;
            var value = ParseValueString(hourValueString, minuteValueString, amPmValue);

            if (value > Maximum)
                return;

            // Same snapping with the minor step: with a step of 10, 420 becomes 430 and 425
            // becomes 435 - 5 = 430.
            var stepWidth = StepWidthMinor;

            if (value % stepWidth == 0)
            {
                value += stepWidth;
            }
            else
            {
                value += stepWidth;
                value -= value % stepWidth;
            }

            if (value > Maximum)
                value = Maximum;

            TotalMinutes = value;

            SelectCurrentTextBox();
        }

        private void DecreaseValueMajor()
        {
            if (_InputTextBoxHour == null || _InputTextBoxMinute == null || _InputComboBoxAmPm == null)
                return;

            var hourValueString = _InputTextBoxHour.Text;
            var minuteValueString = _InputTextBoxMinute.Text;
            var amPmValue = _InputComboBoxAmPm.SelectedIndex;
            var value = ParseValueString(hourValueString, minuteValueString, amPmValue);

            // A value exactly at Minimum passes this check and is then clamped back to Minimum.
            if (value < Minimum)
                return;

            var stepWidth = StepWidthMajor;

            // Snaps down to the previous multiple of the step. For example, with a step of 60, 420
            // becomes 360 while 425 drops only to 420.
            if (value % stepWidth == 0)
            {
                value -= stepWidth;
            }
            else
            {
                value -= value % stepWidth;
            }

            if (value < Minimum)
                value = Minimum;

            TotalMinutes = value;

            SelectCurrentTextBox();
        }

        private void DecreaseValueMinor()
        {
            if (_InputTextBoxHour == null || _InputTextBoxMinute == null || _InputComboBoxAmPm == null)
                return;

            var hourValueString = _InputTextBoxHour.Text;
            var minuteValueString = _InputTextBoxMinute.Text;
            var amPmValue = _InputComboBoxAmPm.SelectedIndex;
            var value = ParseValueString(hourValueString, minuteValueString, amPmValue);

            if (value < Minimum)
                return;

            // With a step of 10, 420 becomes 410 and 425 becomes 420.
            var stepWidth = StepWidthMinor;

            if (value % stepWidth == 0)
            {
                value -= stepWidth;
            }
            else
            {
                value -= value % stepWidth;
            }

            if (value < Minimum)
                value = Minimum;

            TotalMinutes = value;

            SelectCurrentTextBox();
        }

        private int ParseValueString(string hourValueString, string minuteValueString, int amPmSelectedIndex)
        {
            // Every rejection path below returns the current TotalMinutes, so incomplete or
            // invalid input leaves the value where it was.
            if (String.IsNullOrWhiteSpace(hourValueString) || String.IsNullOrWhiteSpace(minuteValueString))
                return TotalMinutes;

            var is24h = Is24HourCulture;

            // In 12-hour mode, a selection other than AM or PM, such as -1 during an item rebuild,
            // means the input cannot be interpreted.
            if (!is24h && amPmSelectedIndex != 0 && amPmSelectedIndex != 1)
                return TotalMinutes;

            // The number styles allow surrounding whitespace only: a sign is rejected, so "-1"
            // falls back to the current value. Hours and minutes are not range-checked, so "1" and
            // "75" in 24-hour mode give 135.
            if (!Int32.TryParse(hourValueString, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out int hours))
                return TotalMinutes;

            if (!Int32.TryParse(minuteValueString, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out int minutes))
                return TotalMinutes;

            // Hour 12 is the first hour of its half day in a 12-hour culture
            if (!is24h && hours == 12)
                hours = 0;

            // Add minutes for all previous hours
            var newMinutes = (hours * DefaultStepWidthMajor) + minutes;

            // Increase by half a day for PM
            if (!is24h && amPmSelectedIndex == 1)
                newMinutes += 12 * DefaultStepWidthMajor;

            // 12:00 AM also stands for 24:00, so a value at the end of the day keeps it
            if (!is24h && newMinutes == 0 && TotalMinutes == DefaultMaxValue)
                return TotalMinutes;

            return newMinutes;
        }

        #endregion Value manipulations

        #region Maximum

        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>
        /// Runs after CoerceMaxValue has capped the new maximum at 1440.
        /// </summary>
        private static void OnMaxValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is int) || !(element is TimeInputBox))
                return;

            var timeInputBox = (TimeInputBox)element;
            var maxValue = (int)e.NewValue;

            // Setting Minimum to an equal value does not trigger OnMinValueChanged to raise
            // Maximum again, because that handler only acts when the minimum is strictly greater.
            if (maxValue < timeInputBox.Minimum)
                timeInputBox.Minimum = maxValue;

            // The value is pulled down directly, regardless of EnforceBoundaries. For example,
            // with value 1000, setting Maximum to 900 stores 900.
            if (maxValue <= timeInputBox.TotalMinutes)
                timeInputBox.TotalMinutes = maxValue;

            // The value is re-read because the assignments above may have changed it.
            var value = timeInputBox.TotalMinutes;

            bool isEnabledMax = value < timeInputBox.Maximum;
            bool isEnabledMin = value > timeInputBox.Minimum;

            if (timeInputBox._CaretUpRepeatButton != null)
                timeInputBox._CaretUpRepeatButton.IsEnabled = isEnabledMax;

            if (timeInputBox._CaretDownRepeatButton != null)
                timeInputBox._CaretDownRepeatButton.IsEnabled = isEnabledMin;
        }

        private static object CoerceMaxValue(DependencyObject element, object baseValue)
        {
            // Only an upper cap applies here; the lower relation to Minimum is kept by
            // OnMaxValueChanged.
            var value = (int)baseValue;

            if (value > DefaultMaxValue)
            {
                value = DefaultMaxValue;
            }

            return value;
        }

        #endregion Maximum

        #region Minimum

        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        /// <summary>
        /// Mirrors OnMaxValueChanged: it raises Maximum and the value when the new minimum passes
        /// them, then refreshes the caret buttons.
        /// </summary>
        private static void OnMinValueChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (!(e.NewValue is int) || !(element is TimeInputBox))
                return;

            var timeInputBox = (TimeInputBox)element;
            var minValue = (int)e.NewValue;

            if (minValue > timeInputBox.Maximum)
                timeInputBox.Maximum = minValue;

            // For example, with value 300, setting Minimum to 480 stores 480, and an equal value
            // is reassigned as well.
            if (minValue >= timeInputBox.TotalMinutes)
                timeInputBox.TotalMinutes = minValue;

            var value = timeInputBox.TotalMinutes;

            bool isEnabledMax = value < timeInputBox.Maximum;
            bool isEnabledMin = value > timeInputBox.Minimum;

            if (timeInputBox._CaretUpRepeatButton != null)
                timeInputBox._CaretUpRepeatButton.IsEnabled = isEnabledMax;

            if (timeInputBox._CaretDownRepeatButton != null)
                timeInputBox._CaretDownRepeatButton.IsEnabled = isEnabledMin;
        }

        private static object CoerceMinValue(DependencyObject element, object baseValue)
        {
            // Negative minimums become 0; no upper cap applies here, since OnMinValueChanged
            // raises Maximum instead.
            var value = (int)baseValue;

            if (value < DefaultMinValue)
            {
                value = DefaultMinValue;
            }

            return value;
        }

        #endregion Minimum

        #region Normal properties

        public CDE.MVVM.Command.IAsyncCommand EnterCommand
        {
            get { return (CDE.MVVM.Command.IAsyncCommand)GetValue(EnterCommandProperty); }
            set { SetValue(EnterCommandProperty, value); }
        }

        public bool DisableEscapeBehaviour
        {
            get { return (bool)GetValue(DisableEscapeBehaviourProperty); }
            set { SetValue(DisableEscapeBehaviourProperty, value); }
        }

        public bool SelectContentOnFocus
        {
            get { return (bool)GetValue(SelectContentOnFocusProperty); }
            set { SetValue(SelectContentOnFocusProperty, value); }
        }

        #endregion

        #region Custom methods

        /// <summary>
        /// Its callers, the step methods, have already checked that both text boxes exist, so no
        /// null check is made here.
        /// </summary>
        private void SelectCurrentTextBox()
        {
            if (_InputTextBoxHour.IsKeyboardFocused)
            {
                _InputTextBoxHour.CaretIndex = int.MaxValue;
                _InputTextBoxHour.SelectAll();
            }
            else if (_InputTextBoxMinute.IsKeyboardFocused)
            {
                _InputTextBoxMinute.CaretIndex = int.MaxValue;
                _InputTextBoxMinute.SelectAll();
            }
        }

        public void FocusAndSelect()
        {
            // Before the template is applied, this call is a no-op.
            if (_InputTextBoxHour == null)
                return;

            _InputTextBoxHour.CaretIndex = int.MaxValue;
            // The hour box takes keyboard focus first; the selection follows only after that.
            Keyboard.Focus(_InputTextBoxHour);
            _InputTextBoxHour.SelectAll();
        }

        /// <summary>
        /// Attached to GotFocus of both boxes only when SelectContentOnFocus was true when the
        /// template was applied. It ignores the sender and selects whichever box currently has
        /// keyboard focus, checking the hour box first.
        /// </summary>
        public void SelectContent(object sender, RoutedEventArgs e)
        {
            var field = _InputTextBoxHour;

            if (field != null && field.IsKeyboardFocused)
            {
                _InputTextBoxHour.SelectAll();
                return;
            }

            field = _InputTextBoxMinute;

            if (field != null && field.IsKeyboardFocused)
            {
                _InputTextBoxMinute.SelectAll();
            }
        }

        #endregion Custom methods
    }
}
