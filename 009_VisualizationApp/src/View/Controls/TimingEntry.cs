/*
 * Holds one weekday's schedule phases for the schedule control, together with that day's name in
 * the UI culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.View.Controls
{
    public class TimingEntry
    {
        public DayOfWeek DayOfWeek { get; }

        public string LocalizedDayOfWeek { get; }

        public IReadOnlyList<TimeSpanTuple> TimingPhases { get; }

        public bool HasData { get; }

        public TimingEntry(
            DayOfWeek dayOfWeek,
            IReadOnlyList<TimeSpanTuple> timingPhases,
            bool hasData)
        {
            DayOfWeek = dayOfWeek;
            TimingPhases = timingPhases;
            HasData = hasData;

            // The day name is looked up once, here, so it keeps the culture that was active when
            // the entry was built.
            var info = DateTimeFormatInfo.GetInstance(ViewLocalizationManager.Instance.UiCulture);
            LocalizedDayOfWeek = info.GetDayName(DayOfWeek);
        }
    }
}
