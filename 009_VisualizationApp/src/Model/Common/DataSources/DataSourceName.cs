/*
 * Holds a source's id together with a default name, a custom name and the resulting Name. Name is
 * the custom name when that is non-empty, and otherwise the default name. Each setter turns null
 * into an empty string, returns early when nothing changes, raises PropertyChanged for itself and
 * then recomputes Name. Name raises its own notification only when the effective name actually
 * changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;

#nullable enable

namespace Visualization.App.Model.Common.DataSources
{
    /// <summary>
    /// An object responsible for holding naming information about a data source (name, description, etc.).
    /// </summary>
    internal sealed class DataSourceName : INotifyPropertyChanged
    {
        /// <summary>
        /// All fields start empty, so no getter ever returns null.
        /// </summary>
        private string _DefaultName = string.Empty;
        private string _CustomName = string.Empty;
        private string _Name = string.Empty;

        public DataSourceName(string sourceId)
        {
            // Only the id is validated here; the names start empty until they are set.
            SourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
        }

        /// <summary>
        /// Gets the unique source id as provided by the ViSi-Service protocol.
        /// </summary>
        public string SourceId { get; }

        /// <summary>
        /// Gets or sets the 'Default' name, whereas the default name is provided by the ViSi-Service
        /// system that transmits data.
        /// </summary>
        public string DefaultName
        {
            get => _DefaultName;
            set
            {
                if ((value ?? string.Empty) == _DefaultName)
                {
                    return;
                }

                _DefaultName = value ?? string.Empty;
                OnPropertyChanged();
                Name = !string.IsNullOrEmpty(_CustomName) ? _CustomName : _DefaultName;
            }
        }

        /// <summary>
        /// Gets or sets the 'Custom' name, whereas the custom name may be changed by the local
        /// client. Never write to this property outside of this class to give each client full
        /// control over this name!
        /// </summary>
        public string CustomName
        {
            get => _CustomName;
            set
            {
                if ((value ?? string.Empty) == _CustomName)
                {
                    return;
                }

                _CustomName = value ?? string.Empty;
                OnPropertyChanged();
                Name = !string.IsNullOrEmpty(_CustomName) ? _CustomName : DefaultName;
            }
        }

        /// <summary>
        /// Gets the final, current name (this my either be the 'Default' name or <see cref="CustomName" />
        /// if it has been changed. Unfortunately, the name has been changed to 'Name' for compatibility.
        /// </summary>
        public string Name { get => _Name; private set
        {
            // This setter is reached only from the two setters above; comparing after the null
            // fallback avoids notifying when nothing changes.
            if ((value ?? string.Empty) == _Name)
            {
                return;
            }

            _Name = value ?? string.Empty;
            OnPropertyChanged();
        } }

        public event PropertyChangedEventHandler? PropertyChanged;

        [NotifyPropertyChangedInvocator]
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName fills in the name of the calling property, so each setter notifies
            // under its own name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            // Returns the effective name, which is an empty string when neither name has been set.
            return Name;
        }
    }
}
