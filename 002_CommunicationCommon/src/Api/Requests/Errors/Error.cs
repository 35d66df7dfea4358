/*
 * An immutable snapshot of one boiler error: its key, severity, time, and solved and acknowledged
 * state. It has value equality, so two instances built from the same data compare equal, hash
 * equal and can be used as dictionary keys or deduplicated in sets.
 */
using System;

namespace Communication.Common.Api.Requests.Errors
{
    public class Error : IEquatable<Error>
    {
        public ErrorEntryKey Key { get; }
        public Severity Severity { get; }
        public DateTime TimeStamp { get; }
        public bool IsSolved { get; }
        public bool IsAcknowledged { get; }

        public Error(ErrorEntryKey key, Severity severity, DateTime timeStamp, bool isSolved, bool isAcknowledged)
        {
            Key = key;
            Severity = severity;
            TimeStamp = timeStamp;
            IsSolved = isSolved;
            IsAcknowledged = isAcknowledged;
        }

        #region IEquatable Implementation

        /// <summary>
        /// Equal only when all five fields match. Key is compared with static object.Equals, so two
        /// null keys count as equal and the key type's own Equals decides otherwise.
        /// </summary>
        public bool Equals(Error? other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Equals(Key, other.Key)
                && Severity == other.Severity
                && TimeStamp.Equals(other.TimeStamp)
                && IsSolved == other.IsSolved
                && IsAcknowledged == other.IsAcknowledged;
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
            
            // The exact type check means an instance of a subclass never equals a plain Error
            // through this overload.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((Error) obj);
        }

        public override int GetHashCode()
        {
            // Uses the same five fields as Equals, so equal errors always produce equal hash
            // codes.
            return HashCode.Combine(Key, (int)Severity, TimeStamp, IsSolved, IsAcknowledged);
        }

        /// <summary>
        /// Inside this class, Equals with two arguments is object.Equals. It returns true for two
        /// nulls, false when only one is null, and otherwise calls the override.
        /// </summary>
        public static bool operator ==(Error? left, Error? right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Error? left, Error? right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
