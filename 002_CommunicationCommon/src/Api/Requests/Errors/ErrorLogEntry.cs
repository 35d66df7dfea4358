/*
 * One event in an error log: the Error it concerns, when the event happened, which events
 * occurred, and a description. The description is either literal text or a text id to be looked up
 * later. Value equality over all four fields lets entries be compared and deduplicated. Which
 * constructor is used decides which alternative ErrorText holds.
 */
using System;
using Communication.Common.Data;
using Communication.Common.Data.Text;

namespace Communication.Common.Api.Requests.Errors
{
    public class ErrorLogEntry : IEquatable<ErrorLogEntry>
    {
        public Error Error { get; }
        /// <summary>
        /// This is separate from Error.TimeStamp, and equality compares both, so the same error
        /// logged at two times gives two distinct entries.
        /// </summary>
        public DateTime TimeStamp { get; }
        /// <summary>
        /// The flags can combine. For example, Created | Acknowledged is 3.
        /// </summary>
        public ErrorLogEventFlags EventFlags { get; }
        /// <summary>
        /// Holds the string from the first constructor or the text id from the second, never both.
        /// </summary>
        public Variant<string, ITextId> ErrorText { get; }

        public ErrorLogEntry(Error error, DateTime timeStamp, ErrorLogEventFlags eventFlags, string errorText)
        {
            Error = error;
            TimeStamp = timeStamp;
            EventFlags = eventFlags;
            ErrorText = new Variant<string, ITextId>(errorText);
        }

        public ErrorLogEntry(Error error, DateTime timeStamp, ErrorLogEventFlags eventFlags, ITextId errorTextKey)
        {
            Error = error;
            TimeStamp = timeStamp;
            EventFlags = eventFlags;
            ErrorText = new Variant<string, ITextId>(errorTextKey);
        }

        #region Equality

        public bool Equals(ErrorLogEntry? other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }
            
            // ErrorText is compared with object.Equals, so this result depends on how Variant
            // defines its own equality.
            return Equals(Error, other.Error) 
                   && TimeStamp.Equals(other.TimeStamp) 
                   && EventFlags == other.EventFlags 
                   && Equals(ErrorText, other.ErrorText);
        }

        public override bool Equals(object? obj)
        {
            if (obj == null)
            {
                return false;
            }
            
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            // The exact type check above guarantees the cast succeeds.
            return Equals((ErrorLogEntry) obj);
        }

        public override int GetHashCode()
        {
            // Uses the same four fields as Equals, with the flags cast to int, so equal entries
            // hash equal.
            return HashCode.Combine(Error, TimeStamp, (int)EventFlags, ErrorText);
        }

        /// <summary>
        /// object.Equals handles null on either side before calling the override.
        /// </summary>
        public static bool operator ==(ErrorLogEntry? left, ErrorLogEntry? right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ErrorLogEntry? left, ErrorLogEntry? right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
