/*
 * Holds the auto-export flags of one live source and raises PropertyChanged for each flag that
 * actually changes, followed by IsEnabled. The flags are set only through the Mark methods, so at
 * most one of the user and software flags is ever set. The event args class carries the states
 * added, removed or updated in one change.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Visualization.App.Model.Common.DataSources.Info;

namespace Visualization.App.Model.TrendSystem.Manager
{
    /// <summary>
    /// Whether the automatic export of one live source is on, and whether the user or the software
    /// (after an error) turned it on.
    /// </summary>
    internal sealed class AutoExportState : INotifyPropertyChanged
    {
        private bool _IsEnabledByUser;
        private bool _IsEnabledBySoftware;
        private bool _IsCurrentlyExporting;

        public AutoExportState(LiveDataSourceInfo sourceInfo)
        {
            SourceInfo = sourceInfo ?? throw new ArgumentNullException(nameof(sourceInfo));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public LiveDataSourceInfo SourceInfo { get; }

        /// <summary>
        /// Derived, with no field of its own. SetField raises its change after every flag change,
        /// including IsCurrentlyExporting, which does not affect it.
        /// </summary>
        public bool IsEnabled => IsEnabledByUser || IsEnabledBySoftware;

        public bool IsEnabledByUser
        {
            get => _IsEnabledByUser;
            private set => SetField(ref _IsEnabledByUser, value);
        }

        public bool IsEnabledBySoftware
        {
            get => _IsEnabledBySoftware;
            private set => SetField(ref _IsEnabledBySoftware, value);
        }

        public bool IsCurrentlyExporting
        {
            get => _IsCurrentlyExporting;
            private set => SetField(ref _IsCurrentlyExporting, value);
        }

        /// <summary>
        /// The user's choice replaces the one of the software.
        /// </summary>
        public void MarkAutoExportEnabled(bool isTriggeredByUser)
        {
            // Example: enabling with false after a user enable gives ByUser false and BySoftware
            // true, so IsEnabled stays true while two PropertyChanged pairs are still raised.
            IsEnabledByUser = isTriggeredByUser;
            IsEnabledBySoftware = !isTriggeredByUser;
        }

        public void MarkAutoExportDisabled()
        {
            IsEnabledByUser = false;
            IsEnabledBySoftware = false;
        }

        public void MarkCurrentlyExporting(bool isExporting)
        {
            IsCurrentlyExporting = isExporting;
        }

        /// <summary>
        /// Returns early on an equal value, so no event is raised. Otherwise CallerMemberName
        /// supplies the name of the property whose setter called it.
        /// </summary>
        private void SetField(ref bool field, bool value, [CallerMemberName] string propertyName = null)
        {
            if (field == value)
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
        }
    }

    internal class AutoExportStateChangedEventArgs : EventArgs
    {
        public AutoExportStateChangedEventArgs(AutoExportState addedExportState, AutoExportState removedExportState, AutoExportState updatedExportState)
        {
            AddedExportState = addedExportState;
            RemovedExportState = removedExportState;
            UpdatedExportState = updatedExportState;
        }

        public AutoExportState AddedExportState { get; }

        public AutoExportState RemovedExportState { get; }

        public AutoExportState UpdatedExportState { get; }
    }
}
