/*
 * Drives a shutdown progress dialog whose OK button is relabelled as a kill-application button and
 * starts disabled. OnResumeAsync starts a one-second repeating timer, and each tick rewrites the
 * button text with a countdown. Once 15 seconds have passed, the button is enabled and the timer
 * is detached and disposed. OnSuspendAsync does the same teardown if the dialog is suspended
 * first. UpdateShutdownTaskMessage swaps the dialog text for the current shutdown step.
 */
using System;
using System.Threading.Tasks;
using CDE.MVVM;
using System.Timers;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog
{
    class ShutDownDialogViewModel : Generic.GenericDialogViewModel
    {
        /// <summary>
        /// After this amount of seconds, process can be killed manually
        /// </summary>
        private const int ENABLE_KILL_PROCESS_BUTTON_AFTER_SECONDS = 15;

        /// <summary>
        /// After this amount of milliseconds, shutdown dialog will close automatically when all tasks are completed
        /// </summary>
        const int MIN_VISIBLE_TIME_MS = 2000;

        /// <summary>
        /// Exists only between OnResumeAsync and either suspension or the end of the countdown, and
        /// is null otherwise.
        /// </summary>
        private Timer _EnableKillButtonTimer;
        /// <summary>
        /// Elapsed time is measured from this wall-clock stamp rather than by counting ticks, so
        /// late or missed ticks do not skew the countdown.
        /// </summary>
        private DateTime _TimerStartedTimeStamp;

        public ShutDownDialogViewModel()
            : base(ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_TITLE,
                  Generic.Severity.IntermediateProgress,
                  ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_MSG,
                  System.Windows.MessageBoxButton.OK, "",
                  null,
                  true,
                  false)
        {
            // Only the timer handler enables the button, after the countdown reaches zero.
            IsOkOrYesButtonEnabled = false;
            AllowMinimize = true;
            DoDarkenBackground = false;
            OkButtonText = ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_KILL_APPLICATION;
        }
        
        public override Task OnResumeAsync()
        {
            _EnableKillButtonTimer = new Timer(1000)
            {
                AutoReset = true
            };
            _EnableKillButtonTimer.Elapsed += EnableKillButtonTimerOnElapsed;
            _EnableKillButtonTimer.Start();
            _TimerStartedTimeStamp = DateTime.Now;
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            if (_EnableKillButtonTimer != null)
            {
                try
                {
                    _EnableKillButtonTimer.Elapsed -= EnableKillButtonTimerOnElapsed;
                }
                catch (NullReferenceException)
                {

                }
            }
            _EnableKillButtonTimer?.Stop();
            _EnableKillButtonTimer?.Dispose();
            // Clearing the field lets the elapsed handler and a later suspend see that no timer is
            // running.
            _EnableKillButtonTimer = null;
            return Task.CompletedTask;
        }

        public override TimeSpan MinimumVisibleTimeSpan => TimeSpan.FromMilliseconds(MIN_VISIBLE_TIME_MS);

        public void UpdateShutdownTaskMessage(string message)
        {
            // A null message restores the default text, while an empty string is shown as given.
            Description = message ?? ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_MSG;
        }

        private void EnableKillButtonTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // Seconds are rounded, so for example 3.4 s gives 3 and a label ending in "(12)", and
            // 14.6 s already gives 15 and takes the enable branch.
            int _ElapsedSeconds = Convert.ToInt32(Math.Round(DateTime.Now.Subtract(_TimerStartedTimeStamp).TotalSeconds));
            if (_ElapsedSeconds < ENABLE_KILL_PROCESS_BUTTON_AFTER_SECONDS)
            {
                int _RemainingSec = ENABLE_KILL_PROCESS_BUTTON_AFTER_SECONDS - _ElapsedSeconds;
                OkButtonText = ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_KILL_APPLICATION + " (" + _RemainingSec + ")";
            }
            else
            {
                // The timer is detached below, so this branch runs at most once per resume.
                OkButtonText = ViewLocalizationManager.Instance.TXT_DIAG_SHUTDOWN_KILL_APPLICATION;
                IsOkOrYesButtonEnabled = true;

                if (_EnableKillButtonTimer != null)
                {
                    try
                    {
                        _EnableKillButtonTimer.Elapsed -= EnableKillButtonTimerOnElapsed;
                    }
                    catch (NullReferenceException)
                    {

                    }
                }
                _EnableKillButtonTimer?.Stop();
                _EnableKillButtonTimer?.Dispose();
                _EnableKillButtonTimer = null;
            }
        }
    }
}
