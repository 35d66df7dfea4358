/*
 * Identifies one error of a boiler by its group, its id and the path of its origin. It has value
 * equality, so keys built from the same data can be used as dictionary keys.
 */
using System;

namespace Communication.Common.Api.Requests.Errors
{
    public class ErrorEntryKey : IEquatable<ErrorEntryKey>
    {
        public int Id { get; init; }
        public string Path { get; init; }
        public ErrorGroup Group { get; init; }

        public bool Equals(ErrorEntryKey? other)
        {
            if (other == null)
            {
                return false;
            }

            return Id == other.Id && Path == other.Path && Group == other.Group;
        }

        public override bool Equals(object? obj) => obj is ErrorEntryKey other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Id, Path, (int)Group);

        public override string ToString() => $"{Group}/{Id}/{Path}";
    }
}
