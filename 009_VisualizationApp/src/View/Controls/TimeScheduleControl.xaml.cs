/*
 * Exposes the weekly schedule's inputs as dependency properties that its XAML can bind to. These
 * are the list of day entries, whether the per-day edit button is shown and enabled, the command
 * that button runs, and the fixed set of hour labels. The class holds no logic of its own. The
 * value converter places labels and phases against the 25 header hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CDE.MVVM.Command;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// Logika interakcji dla klasy TimeScheduleControl.xaml
    /// </summary>
    public partial class TimeScheduleControl : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// Defaults to null, so an unbound control has no days to show.
        /// </summary>
        public static readonly DependencyProperty TimingDaysProperty =
            DependencyProperty.Register(
                nameof(TimingDays),
                typeof(List<TimingEntry>),
                typeof(TimeScheduleControl),
                new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Both edit-button flags default to true.
        /// </summary>
        public static readonly DependencyProperty DoShowEditButtonProperty =
            DependencyProperty.Register(
                nameof(DoShowEditButton),
                typeof(bool),
                typeof(TimeScheduleControl),
                new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty IsEditButtonEnabledProperty =
            DependencyProperty.Register(
                nameof(IsEditButtonEnabled),
                typeof(bool),
                typeof(TimeScheduleControl),
                new FrameworkPropertyMetadata(true));

        /// <summary>
        /// Read-only: the key stays private, so only this class can change the value. By default it
        /// holds the hours 0 to 24, 25 values that match the converter's 25 slots. A metadata
        /// default is one object shared by every instance.
        /// </summary>
        private static readonly DependencyPropertyKey HoursPerDayPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(HeaderHourValues),
                typeof(IReadOnlyList<int>),
                typeof(TimeScheduleControl),
                new FrameworkPropertyMetadata(Enumerable.Range(0, 25).ToList()));

        public static readonly DependencyProperty HeaderHourValuesProperty =
            HoursPerDayPropertyKey.DependencyProperty;

        /// <summary>
        /// The parameter type is DayOfWeek, the same type as TimingEntry.DayOfWeek.
        /// </summary>
        public static readonly DependencyProperty EditPhasesCommandProperty =
            DependencyProperty.Register(
                nameof(EditPhasesCommand),
                typeof(IAsyncCommand<DayOfWeek>),
                typeof(TimeScheduleControl),
                new FrameworkPropertyMetadata(null));

        #endregion Dependency Properties

        #region Properties

        public List<TimingEntry> TimingDays
        {
            // The as cast makes a value of any other collection type read as null.
            get => GetValue(TimingDaysProperty) as List<TimingEntry>;
            set => SetValue(TimingDaysProperty, value);
        }

        public bool DoShowEditButton
        {
            get => (bool) GetValue(DoShowEditButtonProperty);
            set => SetValue(DoShowEditButtonProperty, value);
        }

        public bool IsEditButtonEnabled
        {
            get => (bool) GetValue(IsEditButtonEnabledProperty);
            set => SetValue(IsEditButtonEnabledProperty, value);
        }

        public IReadOnlyList<int> HeaderHourValues
        {
            get => (IReadOnlyList<int>) GetValue(HeaderHourValuesProperty);
            protected set => SetValue(HoursPerDayPropertyKey, value);
        }

        public IAsyncCommand<DayOfWeek>? EditPhasesCommand
        {
            get => GetValue(EditPhasesCommandProperty) as IAsyncCommand<DayOfWeek>;
            set => SetValue(EditPhasesCommandProperty, value);
        }

        #endregion Properties

        public TimeScheduleControl()
        {
            InitializeComponent();
        }
    }
}
