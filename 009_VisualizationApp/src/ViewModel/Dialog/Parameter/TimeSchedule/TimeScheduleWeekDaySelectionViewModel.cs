/*
 * Holds one weekday and its check state. A real change notifies the view first and then raises
 * OnIsCheckedChanged for listeners; setting the same value again does neither.
 */
using System;

namespace Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule
{
    /// <summary>
    /// A weekday that the edited phases are applied to when it is checked.
    /// </summary>
    internal class TimeScheduleWeekDaySelectionViewModel : BaseViewModel
    {
        private bool _BackingFieldIsChecked;

        public TimeScheduleWeekDaySelectionViewModel(DayOfWeek dayOfWeek, bool isChecked)
        {
            DayOfWeek = dayOfWeek;
            // Written to the field, so the initial state raises no event.
            _BackingFieldIsChecked = isChecked;
        }

        public event Action OnIsCheckedChanged;

        public DayOfWeek DayOfWeek { get; }

        public bool IsChecked
        {
            get => _BackingFieldIsChecked;
            set
            {
                if (_BackingFieldIsChecked == value)
                    return;

                _BackingFieldIsChecked = value;
                RaisePropertyChanged();
                OnIsCheckedChanged?.Invoke();
            }
        }
    }
}
