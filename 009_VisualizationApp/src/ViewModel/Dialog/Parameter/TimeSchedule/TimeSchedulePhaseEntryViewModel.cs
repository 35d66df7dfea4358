using System;

namespace Visualization.App.ViewModel.Dialog.Parameter.TimeSchedule
{
    /// <summary>
    /// One phase of a time schedule day, from start to end in minutes since midnight.
    /// </summary>
    internal class TimeSchedulePhaseEntryViewModel : BaseViewModel
    {
        private int _BackingFieldStartTotalMinutes;
        private int _BackingFieldEndTotalMinutes;

        public TimeSchedulePhaseEntryViewModel(int startTotalMinutes, int endTotalMinutes)
        {
            _BackingFieldStartTotalMinutes = startTotalMinutes;
            _BackingFieldEndTotalMinutes = endTotalMinutes;
        }

        /// <summary>
        /// Raised when the start or the end changed, so the dialog validates its phases again.
        /// </summary>
        public event Action OnValidationResultChanged;

        public int StartTotalMinutes
        {
            get => _BackingFieldStartTotalMinutes;
            set
            {
                if (_BackingFieldStartTotalMinutes == value)
                    return;

                _BackingFieldStartTotalMinutes = value;
                RaisePropertyChanged();
                OnValidationResultChanged?.Invoke();
            }
        }

        public int EndTotalMinutes
        {
            get => _BackingFieldEndTotalMinutes;
            set
            {
                if (_BackingFieldEndTotalMinutes == value)
                    return;

                _BackingFieldEndTotalMinutes = value;
                RaisePropertyChanged();
                OnValidationResultChanged?.Invoke();
            }
        }

        /// <summary>
        /// Makes the view read both times again, so it shows their validation state.
        /// </summary>
        public void ForceRaisePropertyChangedForValidation()
        {
            RaisePropertyChanged(nameof(StartTotalMinutes));
            RaisePropertyChanged(nameof(EndTotalMinutes));
        }
    }
}
