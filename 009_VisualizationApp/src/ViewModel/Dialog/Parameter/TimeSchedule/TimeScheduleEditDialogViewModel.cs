/*
 * Backs a dialog that edits the time phases of one weekday in a boiler time schedule and can copy
 * them to further checked weekdays. The constructor picks the phase limit from the controller
 * type, builds one checkbox per offered day and loads the edited day's phases sorted by start
 * minute. While the dialog is resumed, phase and checkbox events rerun Validate, which keeps
 * IsInputValid current. The add and delete commands keep the phase list, its handlers and
 * CanAddFurtherTimingPhase in step. GetNewValues writes the phases back either as one padded
 * legacy value per checked day's window or as a single merged list of time frames.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.Common.Values.Descriptor;
using Communication.Connection;
using CDE.MVVM.Command;
using GalaSoft.MvvmLight;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule
{
    internal class TimeScheduleEditDialogViewModel : AbstractParameterEditDialogViewModel
    {
        #region Fields
        /// <summary>
        /// CreateTimeScheduleValueLegacy pads shorter phase lists up to this count with disabled
        /// frames.
        /// </summary>
        private const int MAX_PHASES_LEGACY = 4;
        private const int MAX_PHASES_DEFAULT = 20;
        /// <summary>
        /// Set once in the constructor, then compared against the phase count whenever phases are
        /// loaded, added or removed.
        /// </summary>
        private readonly int _MaximumAmountOfPhases;
        private bool _CanAddFurtherTimingPhase = true;
        private IAsyncCommand _BackingFieldAddTimingPhaseCommand;
        private IAsyncCommand<TimeSchedulePhaseEntryViewModel> _DeleteEntryCommand;
        #endregion Fields
        #region Public Properties

        public DayOfWeek DayToEdit { get; }

        public ObservableCollection<TimeSchedulePhaseEntryViewModel> TimeSchedulePhases { get; }

        public bool CanAddFurtherTimingPhase
        {
            get => _CanAddFurtherTimingPhase;

            set
            {
                if (_CanAddFurtherTimingPhase == value)
                {
                    return;
                }

                _CanAddFurtherTimingPhase = value;
                RaisePropertyChanged("CanAddFurtherTimingPhase");
            }
        }

        public IList<TimeScheduleWeekDaySelectionViewModel> AdditionalDays { get; }
        #endregion Public Properties

        #region Constructor

        public TimeScheduleEditDialogViewModel(
            IBoilerConnection connection, 
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest, 
            DayOfWeek dayToEdit) : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            // Marks the dialog as writing several values at once. Those values come from
            // GetNewValues, while GetNewValue only logs an error.
            IsMultiValueParameter = true;

            // DayToEdit must be set before InitializeTimingPhases runs, because its filter and
            // clipping lambdas read the property rather than the parameter.
            DayToEdit = dayToEdit;

            BoilerControllerType controllerType = connection.ConnectionInfo.ControllerType;

            // Legacy (Ltc3200, Sps4000) and Unknown controllers allow at most 4 phases per day. All
            // other controllers allow 20.
            _MaximumAmountOfPhases = (controllerType == BoilerControllerType.Ltc3200 || controllerType == BoilerControllerType.Sps4000 || controllerType == BoilerControllerType.Unknown) ? MAX_PHASES_LEGACY : MAX_PHASES_DEFAULT;

            DayOfWeek startDay = dayToEdit;
            var valueDescriptor = valueAndDescriptor.ValueDescriptor;
            AdditionalDays = InitializeWeekdayCheckboxes(startDay, in valueDescriptor);

            IList<TimeSchedulePhaseEntryViewModel> timingPhases = InitializeTimingPhases(valueAndDescriptor, dayToEdit);
            TimeSchedulePhases = new ObservableCollection<TimeSchedulePhaseEntryViewModel>(timingPhases);
            // For example, a legacy controller whose day already has 4 phases starts with adding
            // disabled, since 4 < 4 is false.
            CanAddFurtherTimingPhase = timingPhases.Count < _MaximumAmountOfPhases;
        }
        #endregion Constructor
        #region TimeScheduleEditDialogViewModel Members

        /// <summary>
        /// Subscribes to the events of the validation.
        /// </summary>
        public override Task OnResumeAsync()
        {
            LogOnResume("Day to edit: " + DayToEdit.ToString());
            
            foreach (TimeSchedulePhaseEntryViewModel entry in TimeSchedulePhases)
            {
                // These handlers are attached on resume and detached on suspend. Weekday handlers
                // are also attached in InitializeWeekdayCheckboxes, so they are detached first
                // below to keep a single subscription per day.
                entry.OnValidationResultChanged += TimingEntryOnValidationResultChanged;
            }
            foreach (TimeScheduleWeekDaySelectionViewModel additonalDay in AdditionalDays)
            {
                additonalDay.OnIsCheckedChanged -= OnDayIsCheckedChanged;
                additonalDay.OnIsCheckedChanged += OnDayIsCheckedChanged;
            }
            // Validating once on resume sets IsInputValid for the loaded phases before any event
            // fires.
            IsInputValid = Validate();

            return Task.CompletedTask;
        }
        
        /// <summary>
        /// Detaches every handler attached on resume, so a suspended dialog does not revalidate.
        /// The checkbox handlers are attached again on the next resume.
        /// </summary>
        public override Task OnSuspendAsync()
        {
            LogOnSuspend("");
            
            foreach (TimeSchedulePhaseEntryViewModel entryViewModel in TimeSchedulePhases)
            {
                entryViewModel.OnValidationResultChanged -= TimingEntryOnValidationResultChanged;
            }

            foreach (TimeScheduleWeekDaySelectionViewModel additonalDay in AdditionalDays)
            {
                additonalDay.OnIsCheckedChanged -= OnDayIsCheckedChanged;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Time schedules have no default, so the call only logs a warning and leaves the phases
        /// unchanged.
        /// </summary>
        protected override void SetDefaultValue()
        {
            Logger.Warn("[" + nameof(TimeScheduleEditDialogViewModel) + "] Tried to set default value.");
        }

        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            Logger.Error("Used wrong set parameter mode. The incorrect callback was used.");
            return null;
        }

        protected override IReadOnlyList<IValue> GetNewValues(Type originalValueType)
        {
            IReadOnlyList<TimeSchedulePhaseEntryViewModel> timingEntries = null;
            IReadOnlyList<TimeScheduleWeekDaySelectionViewModel> daySelectionViewModels = null;
            var result = new List<IValue>();
            // The phase and checkbox collections are copied on the UI thread, so the rest of the
            // method works on stable snapshots.
            ExecuteOnUiThread(() =>
            {
                timingEntries = TimeSchedulePhases.ToList();
                daySelectionViewModels = AdditionalDays.ToList();
            });
            
            // Checked days include the edited day unless its checkbox was cleared. Validate
            // rejects input with no checked day.
            var daysToApplyTo = daySelectionViewModels.Where(x => x.IsChecked).Select(x => x.DayOfWeek).ToList();
            
            if (ValueAndDescriptor.ValueDescriptor is TimeScheduleValueDescriptorLegacy descriptor)
            {
                // Legacy schedules keep one window per weekday, each with its own value ID. Each
                // checked day gets a value carrying the same phase list under its window's ID.
                var windows = descriptor.TimeWindows.ToList();
                foreach (DayOfWeek dayToApply in daysToApplyTo)
                {
                    TimeScheduleWindow windowDay = windows.FirstOrDefault(x => x.Day == dayToApply);
                    // A checked day without a window is logged and skipped, so the other checked
                    // days are still written.
                    if (windowDay == null)
                    {
                        Logger.Error("Could not find the ID of the day where to update the scheduling times.");
                        continue;
                    }
                    
                    string id = windowDay.WindowId;
                    result.Add(CreateTimeScheduleValueLegacy(id, timingEntries));
                }
            }
            else
            {
                // This branch rebuilds the whole weekly list. Frames that touch no checked day are
                // cloned unchanged, frames on checked days are dropped, and the edited phases are
                // added for every checked day.
                var originalTimeFrames = ((TimeScheduleValue) ValueAndDescriptor.Value).Value.Select(x => (TimeFrame) x);
                var timeFramesToKeep = new List<TimeFrame>();
                foreach (TimeFrame oldTimeFrame in originalTimeFrames)
                {
                    bool isConnectionBetweenDays = oldTimeFrame.StartDay != oldTimeFrame.EndDay;
                    bool affectsAnyDayToChange = daysToApplyTo.Any(x => oldTimeFrame.DoesAffectDay(x));
                    
                    if (!affectsAnyDayToChange)
                    {
                        timeFramesToKeep.Add((TimeFrame) oldTimeFrame.Clone());
                        continue;
                    }
                    
                    // A frame that spans days and touches a checked day is split, and only the
                    // pieces affecting no checked day are kept. For example, with Monday checked,
                    // a Sunday-to-Monday frame keeps only its pieces that do not affect Monday. A
                    // single-day frame on a checked day is dropped.
                    if (isConnectionBetweenDays)
                    {
                        foreach (TimeFrame asSingleDayFrame in oldTimeFrame.AsSingleDayFrames())
                        {
                            bool affectsNoDayToChange = daysToApplyTo.All(x => !asSingleDayFrame.DoesAffectDay(x));
                            if (affectsNoDayToChange)
                            {
                                timeFramesToKeep.Add(asSingleDayFrame);
                            }
                        }
                    }
                }
                
                // For example, two phases with Monday and Tuesday checked add four single-day
                // frames, one per phase per day.
                foreach (DayOfWeek dayToApplyTo in daysToApplyTo)
                {
                    foreach (TimeSchedulePhaseEntryViewModel entry in timingEntries)
                    {
                        var newTimeframe = new TimeFrame(dayToApplyTo, entry.StartTotalMinutes, dayToApplyTo, entry.EndTotalMinutes);
                        timeFramesToKeep.Add(newTimeframe);
                    }
                }
                
                // All frames go back as one value under the descriptor's ID, so result holds a
                // single entry in this branch.
                result.Add(new TimeScheduleValue(ValueAndDescriptor.ValueDescriptor.Id, DateTime.Now, timeFramesToKeep, true));
            }

            return result;
        }

        protected override bool VerifyIsInputValid()
        {
            return Validate();
        }
        #endregion TimeScheduleEditDialogViewModel Members
        #region Overridden Properties

        public override string WindowTitle
        {
            get
            {
                // The localized title format receives the day name in the UI culture as its first
                // argument.
                string dayString = DateTimeFormatInfo.GetInstance(
                    ViewLocalizationManager.Instance.UiCulture).GetDayName(DayToEdit);
                return string.Format(
                    CultureInfo.InvariantCulture, 
                    ViewLocalizationManager.Instance.TXT_DIAG_EDIT_TIMESCHEDULE_TITLE, 
                    dayString);
            }
        }
        #endregion Overridden Properties
        #region Private Methods

        private IList<TimeScheduleWeekDaySelectionViewModel> InitializeWeekdayCheckboxes(
            DayOfWeek primaryEditDay, in IValueDescriptor valueDescriptor)
        {
            var result = new List<TimeScheduleWeekDaySelectionViewModel>(7);
            if (!(valueDescriptor is TimeScheduleValueDescriptor descriptor))
            {
                throw new ArgumentException("Unexpected value descriptor of type " + valueDescriptor?.GetType().Name);
            }

            // Legacy descriptors offer checkboxes only for days that have a time window, in window
            // order. Other descriptors offer the day sequence returned for Monday as the start.
            IEnumerable<DayOfWeek> times = descriptor is TimeScheduleValueDescriptorLegacy descriptorLegacy
                ? descriptorLegacy.TimeWindows.Select(x => x.Day)
                : EnumExtensions.GetEnumValuesStartingWith(DayOfWeek.Monday);
            
            foreach (DayOfWeek day in times)
            {
                // Only the edited day starts checked, so by default the phases are written back
                // just to that day.
                bool isChecked = day == primaryEditDay;

                var viewModel = new TimeScheduleWeekDaySelectionViewModel(day, isChecked);
                viewModel.OnIsCheckedChanged += OnDayIsCheckedChanged;
                result.Add(viewModel);
            }

            // TrimExcess drops the unused capacity when fewer than seven days are offered.
            result.TrimExcess();

            return result;
        }
        
        private IList<TimeSchedulePhaseEntryViewModel> InitializeTimingPhases(ValueAndDescriptor valueAndDescriptor, DayOfWeek editDay)
        {
            var valueDescriptor = valueAndDescriptor.ValueDescriptor;
            if (!(valueDescriptor is TimeScheduleValueDescriptor descriptor))
            {
                throw new ArgumentException("Unexpected value descriptor of type " + valueDescriptor?.GetType().Name);
            }

            var result = new List<TimeSchedulePhaseEntryViewModel>();
            var timeFrames = new List<AbstractTimeFrame>();

            if (descriptor is TimeScheduleValueDescriptorLegacy legacyDescriptor)
            {
                // Only windows of the edited day are read, and their referenced values are
                // combined into one frame list.
                foreach (TimeScheduleWindow timingWindow in legacyDescriptor.TimeWindows)
                {
                    if (timingWindow.Day != editDay)
                    {
                        continue;
                    }

                    string id = timingWindow.WindowId;
                    // A failed lookup ends the scan, so later windows of the day are not read. A
                    // null value is skipped.
                    if (!valueAndDescriptor.TryGetReferencedValue(id, out IValue value))
                    {
                        break;
                    }

                    if (value != null)
                    {
                        if (!(value is TimeScheduleValue tsValue))
                        {
                            Logger.Error("Unexpected value of type " + value.GetType().Name);
                            continue;
                        }

                        timeFrames.AddRange(tsValue.Value);
                    }
                }
            }
            else
            {
                if (valueAndDescriptor.Value is TimeScheduleValue tsValue)
                {
                    timeFrames.AddRange(tsValue.Value);
                }
                else
                {
                    Logger.Error("Unexpected value of type " + valueAndDescriptor.Value?.GetType().Name);
                }
            }

            // Legacy frames count only when enabled, which drops the disabled padding frames.
            // Other frames count when they affect the edited day and are clipped to that day by
            // GetFrameForDay.
            IEnumerable<TimeSchedulePhaseEntryViewModel> timedParameters = timeFrames
                .Where(x =>
                {
                    switch (x)
                    {
                        case TimeFrameLegacy xLegacy:
                            return xLegacy.IsEnabled;
                        case TimeFrame xLatest: 
                            return xLatest.DoesAffectDay(DayToEdit);
                        default:
                            return true;
                    }
                })
                .Select(x =>
                {
                    int startMinutes;
                    int endMinutes;
                    switch (x)
                    {
                        case TimeFrameLegacy xLegacy:
                        {
                            startMinutes = xLegacy.StartTotalMinutes;
                            endMinutes = xLegacy.EndTotalMinutes;
                            break;
                        }
                        case TimeFrame xLatest:
                        {
                            (startMinutes, endMinutes) = xLatest.GetFrameForDay(DayToEdit);
                            break;
                        }
                        default:
                            // Other frame types pass the filter but reach this default, so loading
                            // them throws.
                            throw new NotSupportedException("TimeFrame implementation of type '" + x?.GetType().Name + "' not supported!");
                    }
                    return new TimeSchedulePhaseEntryViewModel(startMinutes, endMinutes);
                });
            result.AddRange(timedParameters);

            // Sorting by start minute gives the list a fixed order whatever the storage order was.
            result.Sort((first, second) => first.StartTotalMinutes.CompareTo(second.StartTotalMinutes));

            return result;
        }

        private void TimingEntryOnValidationResultChanged()
        {
            IsInputValid = Validate();
        }

        private void OnDayIsCheckedChanged()
        {
            IsInputValid = Validate();
        }

        /// <summary>
        /// Runs on the UI thread because it reads the observable collections and raises
        /// notifications on invalid entries.
        /// </summary>
        private bool Validate()
        {
            var isAllValid = true;
            ExecuteOnUiThread(() =>
            {
                foreach (TimeSchedulePhaseEntryViewModel entry in TimeSchedulePhases)
                {
                    // A phase needs its start before its end, with both within 0 to 1440 minutes
                    // inclusive. For example, 1320 to 360 is invalid, so a phase cannot cross
                    // midnight, while 0 to 1440 passes.
                    if (entry.StartTotalMinutes >= entry.EndTotalMinutes
                        || entry.StartTotalMinutes < 0 || entry.StartTotalMinutes > 24 * 60
                        || entry.EndTotalMinutes < 0 || entry.EndTotalMinutes > 24 * 60)
                    {
                        isAllValid = false;
                        // Invalid entries re-raise their validation notifications so the view can
                        // mark them.
                        entry.ForceRaisePropertyChangedForValidation();
                    }
                }

                // At least one day must be checked.
                bool isSomeToChange = AdditionalDays.Any(x => x.IsChecked);
                if (!isSomeToChange)
                {
                    isAllValid = false;
                }
            });

            return isAllValid;
        }

        /// <summary>
        /// Each phase becomes an enabled legacy frame. With MAX_PHASES_LEGACY at 4, two phases are
        /// padded with two frames built as (0, 0, false). Longer lists are not cut.
        /// </summary>
        private static IValue CreateTimeScheduleValueLegacy(string id, IReadOnlyList<TimeSchedulePhaseEntryViewModel> phases)
        {
            var legacyFrames = phases
                .Select(x => new TimeFrameLegacy(x.StartTotalMinutes, x.EndTotalMinutes, true))
                .ToList();

            while (legacyFrames.Count < MAX_PHASES_LEGACY)
            {
                legacyFrames.Add(new TimeFrameLegacy(0, 0, false));
            }

            return new TimeScheduleValue(id, DateTime.Now, legacyFrames, true);
        }
        #endregion Private Methods

        #region Commands

        /// <summary>
        /// Adds a new timing phase to the list.
        /// </summary>
        public IAsyncCommand AddTimingPhaseCommand
        {
            get
            {
                return _BackingFieldAddTimingPhaseCommand ?? (_BackingFieldAddTimingPhaseCommand = new AsyncCommand(() =>
                {
                    // The command checks the limit itself as well, so a call after the limit is
                    // reached only logs a warning.
                    if (!CanAddFurtherTimingPhase)
                    {
                        Logger.Warn("Tried to add further timing phase, but the limit was reached.");
                        return;
                    }

                    // A new phase spans minutes 360 to 1320, that is 06:00 to 22:00.
                    var entry = new TimeSchedulePhaseEntryViewModel(360, 1320);
                    // The handler is attached here because OnResumeAsync has already subscribed
                    // the phases that existed at resume.
                    entry.OnValidationResultChanged += TimingEntryOnValidationResultChanged;
                    TimeSchedulePhases.Add(entry);
                    CanAddFurtherTimingPhase = TimeSchedulePhases.Count < _MaximumAmountOfPhases;
                    IsInputValid = Validate();
                }, this));
            }
        }

        /// <summary>
        /// Removes a timing phase from the list.
        /// </summary>
        public IAsyncCommand<TimeSchedulePhaseEntryViewModel> DeleteEntryCommand
        {
            get
            {
                return _DeleteEntryCommand ?? (_DeleteEntryCommand = new AsyncCommand<TimeSchedulePhaseEntryViewModel>((entry) =>
                {
                    // Detaching keeps a removed entry from triggering Validate. Removal frees a
                    // slot, so CanAddFurtherTimingPhase can turn true again.
                    TimeSchedulePhases.Remove(entry);
                    entry.OnValidationResultChanged -= TimingEntryOnValidationResultChanged;
                    CanAddFurtherTimingPhase = TimeSchedulePhases.Count < _MaximumAmountOfPhases;
                    IsInputValid = Validate();
                }, this));
            }
        }

        #endregion
    }
}
