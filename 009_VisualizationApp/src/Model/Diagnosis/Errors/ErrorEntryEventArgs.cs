/*
 * Carries an error entry to event handlers together with whether it came from the error log and a
 * non-blank id of its source; a null entry or a null, empty or whitespace source id throws in the
 * constructor.
 */
using System;

namespace Visualization.App.Model.Diagnosis.Errors
{
    public class ErrorEntryEventArgs : EventArgs
    {
        public ErrorEntryEventArgs(ErrorEntry entry, bool isLogEntry, string sourceId)
        {
            IsErrorLogEntry = isLogEntry;
            Entry = entry ?? throw new ArgumentNullException(nameof(entry));
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                throw new ArgumentException("You need to specify a valid source ID!", nameof(sourceId));
            }
            else
            {
                SourceId = sourceId;
            }
        }

        public bool IsErrorLogEntry { get; }

        public ErrorEntry Entry { get; }

        public string SourceId { get; }
    }
}
