namespace Visualization.App.ViewModel.SubContent.Components.Values
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Communication.Common.Api.Requests;
    using Communication.Common.Values;
    using Communication.Common.Values.Concrete;
    using Communication.Common.Values.Descriptor;

    using CDE.MVVM.Command;

    using Common.Util;

    using GalaSoft.MvvmLight;

    /// <summary>
    /// Implements a <see cref="ViewModelBase"/> for <see cref="ValueCategory.TimeSchedule"/>.
    /// </summary>
    /// <remarks>
    /// These are the minimum supported <see cref="IValueDescriptor"/> implementations:
    /// <see cref="TimeScheduleValueDescriptor"/>, <see cref="TimeScheduleValueDescriptorLegacy"/>.
    /// </remarks>
    internal class ComponentTimeScheduleValueViewModel : ComponentValueViewModel
    {
        /// <summary>
        /// Created lazily by the property below and then reused for the life of the view model.
        /// </summary>
        private IAsyncCommand<DayOfWeek> _BackingFieldOpenEditTimeScheduleEditDialogCommand;

        /// <summary>
        /// Initializes a new <see cref="ComponentTimeScheduleValueViewModel"/>.
        /// </summary>
        /// <inheritdoc />
        /// <exception cref="NotSupportedException">
        /// <paramref name="valueAndDescriptor"/>.<see cref="ValueAndDescriptor.ValueDescriptor"/> is
        /// not a supported <see cref="IValueDescriptor"/> implementation.
        /// </exception>
        public ComponentTimeScheduleValueViewModel(ValueAndDescriptor valueAndDescriptor, bool isForcingEnabled)
            : base(valueAndDescriptor, isForcingEnabled)
        {
            // Throws NotSupportedException for descriptors that are not
            // TimeScheduleValueDescriptor, after the base constructor has already run.
            TimeScheduleEntries = SetupTimeScheduleEntryViewModels(in valueAndDescriptor);
        }

        /// <summary>
        /// A <see cref="TimeScheduleEntryViewModel"/> is created for each day of the week, so the length
        /// of this list will always be 7.
        /// </summary>
        /// <remarks>
        /// <para>If the underlying <see cref="IValueDescriptor"/> is not
        /// <see cref="TimeScheduleValueDescriptorLegacy"/> the list order is <see cref="DayOfWeek.Monday"/>-<see cref="DayOfWeek.Sunday"/>.</para>
        /// <para>If the underlying <see cref="IValueDescriptor"/> is
        /// <see cref="TimeScheduleValueDescriptorLegacy"/> the list order is the original order provided by
        /// <see cref="TimeScheduleValueDescriptorLegacy"/>.</para>
        /// </remarks>
        public IReadOnlyList<TimeScheduleEntryViewModel> TimeScheduleEntries { get; }

        /// <inheritdoc />
        /// <remarks>
        /// Only raises <see cref="ViewModelBase.RaisePropertyChanged(string)"/> for <see cref="TimeScheduleEntries"/>
        /// if <see cref="TimeScheduleEntryViewModel.UpdateValue"/> returned <see langword="true"/>.
        /// </remarks>
        public override void UpdateValue(IReadOnlyList<IValue> values)
        {
            // Base update runs first so ValueInfo and IsEditAllowed are current before the per-day
            // entries refresh.
            base.UpdateValue(values);

            bool raisePropertyChanged = false;
            // Every entry is updated with no early exit, because each day looks for its own
            // matching value id.
            foreach (TimeScheduleEntryViewModel timeScheduleEntryViewModel in TimeScheduleEntries)
            {
                if (timeScheduleEntryViewModel.UpdateValue(values))
                {
                    raisePropertyChanged = true;
                }
            }

            if (raisePropertyChanged)
            {
                RaisePropertyChanged(nameof(TimeScheduleEntries));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Calls <see cref="ComponentValueViewModel.ResetValue"/> and then
        /// <see cref="TimeScheduleEntryViewModel.ResetValue"/> on all
        /// <see cref="TimeScheduleEntries"/>.
        /// </summary>
        public override void ResetValue()
        {
            base.ResetValue();
            // Each entry sets Phases to null, so the view shows no time frames until the next
            // update.
            foreach (TimeScheduleEntryViewModel timeScheduleEntryViewModel in TimeScheduleEntries)
            {
                timeScheduleEntryViewModel.ResetValue();
            }

            RaisePropertyChanged(nameof(TimeScheduleEntries));
        }

        #region Initialization helper

        /// <exception cref="NotSupportedException">
        /// <paramref name="valueAndDescriptor"/>.<see cref="ValueAndDescriptor.ValueDescriptor"/> is
        /// not a supported <see cref="IValueDescriptor"/> implementation.
        /// </exception>
        private static List<TimeScheduleEntryViewModel> SetupTimeScheduleEntryViewModels(in ValueAndDescriptor valueAndDescriptor)
        {
            IValueDescriptor valueDescriptor = valueAndDescriptor.ValueDescriptor;
            // The legacy descriptor passes this check too and is handled below, so it must derive
            // from TimeScheduleValueDescriptor.
            if (!(valueDescriptor is TimeScheduleValueDescriptor timeScheduleValueDescriptor))
            {
                throw new NotSupportedException(
                    $"Value descriptor of type {valueDescriptor?.GetType().Name} is not supported for {nameof(ComponentTimeScheduleValueViewModel)}");
            }

            // reads the values which are referenced by the IValueDescriptor
            valueAndDescriptor.TryGetReferencedValues(out IReadOnlyList<IValue> referencedValues);

            // Legacy schedules get one entry per time window, using its own window id and day, so
            // the count and order follow the descriptor instead of a fixed week.
            if (valueDescriptor is TimeScheduleValueDescriptorLegacy timeScheduleValueDescriptorLegacy)
            {
                return timeScheduleValueDescriptorLegacy.TimeWindows.Select(x =>
                {
                    TimeScheduleEntryViewModel entryViewModel = new TimeScheduleEntryViewModel(x.WindowId, x.Day);

                    // ReSharper disable once UsageOfDefaultStructEquality: not null checked
                    if (!(referencedValues is null))
                    {
                        // ReSharper disable once PossibleNullReferenceException: not null checked
                        entryViewModel.UpdateValue(referencedValues);
                    }

                    return entryViewModel;
                }).ToList();
            }

            string id = timeScheduleValueDescriptor.Id;
            // Non-legacy schedules share one value id across seven entries, Monday through Sunday,
            // each filtering frames by its own day.
            return EnumExtensions.GetEnumValuesStartingWith(DayOfWeek.Monday).Select(day =>
            {
                TimeScheduleEntryViewModel entryViewModel = new TimeScheduleEntryViewModel(id, day);

                // ReSharper disable once UsageOfDefaultStructEquality: not null checked
                if (!(referencedValues is null))
                {
                    // ReSharper disable once PossibleNullReferenceException: not null checked
                    entryViewModel.UpdateValue(referencedValues);
                }

                return entryViewModel;
            }).ToList();
        }

        #endregion

        /// <summary>
        /// Gets the command that opens the edit time schedule dialog for a specific <see cref="DayOfWeek"/>.
        /// Uses <see cref="ComponentValueViewModel.OpenValueEditDialogAsync"/> internally.
        /// </summary>
        public IAsyncCommand<DayOfWeek> OpenEditTimeScheduleEditDialogCommand =>
            _BackingFieldOpenEditTimeScheduleEditDialogCommand ??= new AsyncCommand<DayOfWeek>(
                async dayToEdit => await OpenValueEditDialogAsync(dayToEdit).ConfigureAwait(true),
                this);
    }

    /// <summary>
    /// Implements a <see cref="ViewModelBase"/> which holds the time frames of one day of the week.
    /// </summary>
    internal class TimeScheduleEntryViewModel : BaseViewModel
    {
        /// <summary>
        /// The id of the time schedule value this entry belongs to.
        /// </summary>
        private readonly string _ValueId;
        /// <summary>
        /// valueId is matched by ordinal, case-sensitive comparison against IValue.Id in
        /// UpdateValue.
        /// </summary>
        public TimeScheduleEntryViewModel(string valueId, DayOfWeek dayOfWeek)
        {
            _ValueId = valueId ?? throw new ArgumentNullException(nameof(valueId));
            DayOfWeek = dayOfWeek;
        }

        /// <summary>
        /// Gets the <see cref="DayOfWeek"/> of this time window.
        /// </summary>
        public DayOfWeek DayOfWeek { get; }

        /// <summary>
        /// An <see cref="IReadOnlyList{T}"/> that contains 1-n time hour/minute <see cref="Phases"/>.
        /// </summary>
        public IReadOnlyList<(TimeSpan StartPhase, TimeSpan EndPhase)> Phases { get; private set; }

        /// <summary>
        /// Tries to find and update the corresponding <see cref="IValue"/> in <paramref name="values"/> for this
        /// <see cref="TimeScheduleEntryViewModel"/>.
        /// </summary>
        /// <param name="values">
        /// The collection of <see cref="IValue"/> that should be checked for match.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if a matching <see cref="IValue"/> could be found and <see cref="Phases"/> were updated,
        /// otherwise <see langword="false"/>.
        /// </returns>
        public bool UpdateValue(IReadOnlyList<IValue> values)
        {
            bool found = false;

            // All values are scanned; if several match the id, the last compatible one determines
            // Phases.
            foreach (IValue value in values)
            {
                if (value is null || !_ValueId.Equals(value.Id, StringComparison.Ordinal))
                {
                    continue;
                }

                // A value with a matching id but a different type is logged and skipped, and does
                // not count as found.
                if (!(value is TimeScheduleValue timeScheduleValue))
                {
                    Logger.Warn($"[TimeScheduleEntryViewModel.UpdateValue] Incompatible value type {value.GetType().Name}");
                    continue;
                }

                Phases = Convert(timeScheduleValue);
                found = true;
            }

            if (found)
            {
                RaisePropertyChanged(nameof(Phases));
            }

            return found;
        }

        /// <summary>
        /// Resets all <see cref="IValue"/> and raises <see cref="ViewModelBase.RaisePropertyChanged(string)"/>.
        /// </summary>
        public void ResetValue()
        {
            Phases = null;
            RaisePropertyChanged(nameof(Phases));
        }

        /// <summary>
        /// Null in, null out, so Phases can be null as well as an empty list.
        /// </summary>
        private IReadOnlyList<(TimeSpan StartPhase, TimeSpan EndPhase)> Convert(TimeScheduleValue timeScheduleValue)
        {
            // ReSharper disable once UsageOfDefaultStructEquality: not null checked
            if (timeScheduleValue == null)
            {
                return null;
            }

            // ReSharper disable once PossibleNullReferenceException: not null checked
            return timeScheduleValue
                   .Value
                   .Where(x =>
                   {
                       switch (x)
                       {
                           // Legacy frames are filtered only by their enabled flag, not by day,
                           // since each legacy entry already belongs to one window.
                           case TimeFrameLegacy legacyFrame:
                               return legacyFrame.IsEnabled;
                           case TimeFrame newFrame:
                               return newFrame.DoesAffectDay(DayOfWeek);
                           default:
                               // Unknown frame types pass this filter, but the Select below then
                               // throws NotSupportedException for them.
                               return true;
                       }
                   })
                   .Select(x =>
                   {
                       int startMinutes;
                       int endMinutes;

                       switch (x)
                       {
                           case TimeFrameLegacy legacyFrame:
                               startMinutes = legacyFrame.StartTotalMinutes;
                               endMinutes = legacyFrame.EndTotalMinutes;
                               break;
                           case TimeFrame newFrame:
                               (startMinutes, endMinutes) = newFrame.GetFrameForDay(DayOfWeek);
                               break;
                           default: throw new NotSupportedException(
                               $"TimeFrame implementation of type '{x?.GetType().Name}' not supported!");
                       }

                       // Minutes become TimeSpans; for example 390 and 1320 turn into 06:30 and
                       // 22:00.
                       return (
                                  StartPhase: TimeSpan.FromMinutes(
                                      startMinutes),
                                  EndPhase: TimeSpan.FromMinutes(
                                      endMinutes));
                   })
                   .ToList();
        }

        #region Suspending related members

        /// <inheritdoc />
        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        #endregion
    }
}
