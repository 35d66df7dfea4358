/*
 * Turns an error-log record from a device into a display entry with a type, state, scope, code and
 * message, or builds one directly from those values. The record's severity, event flags and error
 * group are each mapped to the display enumerations, with Unknown for anything unmapped. Its text
 * is either taken as it is or looked up through the language manager for the given device. Entries
 * compare by value, and hashing leaves out the settable Message so that changing it keeps the hash
 * the same.
 */
using System;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Caching;
using Communication.Common.Data.Text;
using Communication.Plugin;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.Model.Diagnosis.Errors
{
    /// <summary>
    /// This class represents an ErrorEntry that can be used to display it in the ErrorEntryViewModel.
    /// </summary>
    public class ErrorEntry : IEquatable<ErrorEntry>
    {
        /// <summary>
        /// This constructor never sets Key, so Key keeps its default value, and Equals compares it
        /// as such.
        /// </summary>
        public ErrorEntry(DateTime ts, ErrorEntryType type, ErrorEntryState state, int code, ErrorEntryScope scope, string msg)
        {
            Timestamp = ts;
            Type = type;
            State = state;
            Code = code;
            Scope = scope;
            Message = msg;
        }

        /// <summary>
        /// This constructor uses the data from an <see cref="ErrorLogEntry" /> to
        /// create an ErrorEntry object
        /// </summary>
        /// <param name="log">The ErrorLogEntry that acts as the data source</param>
        /// <param name="cacheKey">The caching key of the device being referenced.</param>
        /// <exception cref="System.ArgumentNullException">The provided ErrorLogEntry is null.</exception>
        /// <exception cref="System.ArgumentException">You need to provide a valid cache key!</exception>
        public ErrorEntry(ErrorLogEntry log, ConnectionCacheKey cacheKey)
        {
            if (log == null)
            {
                throw new ArgumentNullException(nameof(log), "You have to provide a valid ErrorLogEntry object.");
            }
            // Rejects the default value of ConnectionCacheKey; the key is only used to resolve a
            // text id further down, but it is checked for every record.
            if (cacheKey == default(ConnectionCacheKey))
            {
                throw new ArgumentException("You need to provide a valid cache key!", nameof(cacheKey));
            }

            var type = ErrorEntryType.Unknown;

            // Severities other than the four listed leave the type as Unknown.
            switch (log.Error.Severity)
            {
                case Severity.Info: type = ErrorEntryType.Info; break;
                case Severity.Warning: type = ErrorEntryType.Warning; break;
                case Severity.Error: type = ErrorEntryType.Error; break;
                case Severity.Alarm: type = ErrorEntryType.Alert; break;
            }

            var state = ErrorEntryState.Unknown;

            // Checked from the most final state down, so the first set flag wins: Present and
            // Acknowledged together give Acknowledged, Deleted overrides all others, and no flag
            // leaves Unknown.
            if (log.EventFlags.HasFlag(ErrorLogEventFlags.Deleted))
            {
                state = ErrorEntryState.Deleted;
            }
            else if (log.EventFlags.HasFlag(ErrorLogEventFlags.Solved))
            {
                state = ErrorEntryState.Solved;
            }
            else if (log.EventFlags.HasFlag(ErrorLogEventFlags.Acknowledged))
            {
                state = ErrorEntryState.Acknowledged;
            }
            else if (log.EventFlags.HasFlag(ErrorLogEventFlags.Created))
            {
                state = ErrorEntryState.Present;
            }

            var scope = ErrorEntryScope.Unknown;

            // Groups without a matching scope leave it as Unknown.
            switch (log.Error.Key.Group)
            {
                case ErrorGroup.Boiler: scope = ErrorEntryScope.Boiler; break;
                case ErrorGroup.Delivery: scope = ErrorEntryScope.Delivery; break;
                case ErrorGroup.Environment: scope = ErrorEntryScope.Environment; break;
                case ErrorGroup.Hydraulics: scope = ErrorEntryScope.Hydraulics; break;
                case ErrorGroup.Modules: scope = ErrorEntryScope.Modules; break;
            }

            string message;
            // The error text holds either a ready string or a text id; a string is used directly,
            // a text id is resolved, and anything else becomes an empty message.
            var variant = log.ErrorText;

            if (variant.TryGet(out string text))
            {
                message = text;
            }
            else if (variant.TryGet(out ITextId id))
            {
                // try to resolve text id using language file
                var langFileResolver = (ILanguageFileResolver)SimpleIoc.Default.GetInstance<ILanguageManager>();
                message = langFileResolver.GetString(id, cacheKey);
            }
            else
            {
                message = string.Empty;
            }

            Timestamp = log.TimeStamp;
            Type = type;
            State = state;
            Code = log.Error.Key.Id;
            Scope = scope;
            Message = message;
            Key = log.Error.Key;
        }

        /// <summary>
        /// The unique key of this error.
        /// </summary>
        public ErrorEntryKey Key { get; }

        /// <summary>
        /// This property represents the Timestamp of the error log entry.
        /// </summary>
        public DateTime Timestamp { get; }

        /// <summary>
        /// This property represents the Type (Error, info, warning, alert) of the error log entry.
        /// </summary>
        public ErrorEntryType Type { get; }

        /// <summary>
        /// This property represents the error's code.
        /// </summary>
        public int Code { get; }

        /// <summary>
        /// This contains the "acknowledgement"-state of the ErrorEntry.
        /// E.g. warnings can disappear because of internal states, while the acknowledged-flag still persists.
        /// The flag will disappear after deletion, if the error has been acknowledged before.
        /// </summary>
        public ErrorEntryState State { get; }

        /// <summary>
        /// This property represents the error's scope.
        /// </summary>
        public ErrorEntryScope Scope { get; }

        /// <summary>
        /// This property represents the error's message.
        /// </summary>
        public string Message { get; set; }

        public override string ToString()
        {
            // Fields are joined with semicolons as timestamp, type, code, state, scope, message,
            // e.g. "…;Error;42;Present;Boiler;Pump fault"; the timestamp uses the current
            // culture's format.
            return Timestamp.ToString() + ";" + Type.ToString() + ";" + Code.ToString() + ";" + State.ToString() + ";" + Scope.ToString() + ";" + Message;
        }

        public bool Equals(ErrorEntry other)
        {
            // Null is never equal and the same reference is always equal; otherwise every field,
            // including Key and Message, must match.
            return !ReferenceEquals(other, null)
                  && (ReferenceEquals(this, other)
                      || Equals(Key, other.Key)
                      && Timestamp.Equals(other.Timestamp)
                      && Type == other.Type
                      && Code == other.Code
                      && State == other.State
                      && Scope == other.Scope
                      && Message == other.Message);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Requires the exact same runtime type, so an instance of a derived class never equals
            // a plain ErrorEntry.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((ErrorEntry)obj);
        }

        /// <summary>
        /// Message is left out, so two entries that differ only in message share a hash while still
        /// being unequal, which keeps the hash contract intact.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Key, Timestamp, (int)Type, Code, (int)State, (int)Scope);

        public static bool operator ==(ErrorEntry left, ErrorEntry right)
        {
            // The static object.Equals returns true when both are null, false when only one is,
            // and otherwise calls Equals(object) above.
            return Equals(left, right);
        }

        public static bool operator !=(ErrorEntry left, ErrorEntry right)
        {
            return !Equals(left, right);
        }

    }
}
