using System;
using Common.Data;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.TrendSystem
{
    /// <summary>
    /// Asks for a date and a time within the available trend range to move the plot to.
    /// </summary>
    internal class JumpToTimestampDialogViewModel : AbstractConfirmDialogViewModel
    {
        public JumpToTimestampDialogViewModel(TimeStampRange availableRange)
        {
            AvailableRange = availableRange;
            DateTime now = DateTime.Now;
            SelectedDate = now.Date;
            SelectedTime = now;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_TREND_GOTO_DATETIME;

        public TimeStampRange AvailableRange { get; }

        public DateTime SelectedDate { get; set; }

        public DateTime SelectedTime { get; set; }
    }
}
