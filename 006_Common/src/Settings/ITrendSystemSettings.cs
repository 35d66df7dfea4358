/*
 * Collects the trend data settings: request interval, cache limits by age and by size in
 * megabytes, default and automatic export directories, the last export mode and interval used, and
 * how much time before and after an error automatic export includes. Outside code refers to the
 * nested enum as ITrendSystemSettings.ExportMode.
 */
using System;

namespace Common.Settings
{
    public interface ITrendSystemSettings
    {
        int RequestInterval { get; set; }

        string DefaultTrendExportDirectory { get; set; }

        string AutoTrendExportDirectory { get; set; }

        TimeSpan TrendCacheMaxAge { get; set; }

        long TrendCacheMaxSizeMb { get; set; }

        ExportMode LastUsedExportMode { get; set; }

        TimeSpan LastUsedExportInterval { get; set; }

        bool IsAutoExportOnErrorsEnabled { get; set; }

        TimeSpan AutoExportOnErrorsIncludeBefore { get; set; }

        TimeSpan AutoExportOnErrorsIncludeAfter { get; set; }

        public enum ExportMode
        {
            /// <summary>
            /// Values are fixed explicitly, so reordering members keeps their numbers.
            /// </summary>
            CurrentSelection = 0,
            AllData = 1,
        }
    }
}
