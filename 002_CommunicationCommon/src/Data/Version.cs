/*
 * Holds a four-part version number with an optional release date that sorting and equality ignore.
 * Parse turns text such as "v2.8 b1.8", optionally followed by a comma and a day-month-year date,
 * into dot-separated numbers and builds an instance. On any bad input it returns null instead of
 * throwing. ToString writes the two-digit "V.. B.." form, and strings written with
 * includeDateIfPossible false parse back to the same numbers. CompareTo orders by Major, Minor,
 * Build and Revision in turn, and the comparison operators build on it with their own null rules.
 */
using Logging;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Communication.Common.Data
{
    /// <summary>
    /// Extension of <see cref="System.Version"/> with an option to include a release date.
    /// </summary>
    public class Version : IComparable<Version>
    {
        /// <summary>Default zero version.</summary>
        public static readonly Version ZeroVersion = new Version(0, 0, 0, 0);
        
        /// <inheritdoc cref="System.Version.Major"/>
        public int Major { get; }

        /// <inheritdoc cref="System.Version.Minor"/>
        public int Minor { get; }

        /// <inheritdoc cref="System.Version.Build"/>
        public int Build { get; }

        /// <inheritdoc cref="System.Version.Revision"/>
        public int Revision { get; }

        /// <summary>The release date of this version.</summary>
        public DateTime? ReleaseDate { get; }

        /// <summary>
        /// Creates a new instance of <see cref="Version"/>.
        /// </summary>
        public Version(System.Version sysVersion)
        {
            if (sysVersion == null)
            {
                throw new ArgumentNullException(nameof(sysVersion));
            }

            // System.Version reports -1 for a Build or Revision it was created without, and those
            // values are copied unchanged; ReleaseDate stays null on this path.
            Major = sysVersion.Major;
            Minor = sysVersion.Minor;
            Build = sysVersion.Build;
            Revision = sysVersion.Revision;
        }

        /// <summary>
        /// Creates a new instance of <see cref="Version"/>.
        /// </summary>
        public Version(int major, int minor, int build, int revision)
        {
            // Any int is accepted, including negatives, and ReleaseDate stays null.
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
        }

        /// <summary>
        /// Creates a new instance of <see cref="Version"/>.
        /// </summary>
        public Version(int major, int minor, int build, int revision, DateTime releaseDate)
        {
            Major = major;
            Minor = minor;
            Build = build;
            Revision = revision;
            // Only this constructor sets ReleaseDate, which then shows in ToString but never
            // affects CompareTo, Equals or GetHashCode.
            ReleaseDate = releaseDate;
        }
        
        /// <summary>
        /// Creates a string out of the version in the format "V{Major}.{Minor} B{Build}.{Revision} ([Date])".
        /// Example outputs here: "V04.00 B03.00 (6/1/2022)" or if the release date is not set: "V04.00 B03.00".
        /// </summary>
        /// <param name="cultureInfo">The culture info to use for date formatting.</param>
        /// <param name="includeDateIfPossible">True if the date should be appended to the result, false if not.</param>
        public string ToString(CultureInfo cultureInfo, bool includeDateIfPossible = true)
        {
            // The date is appended only when it is both requested and present; otherwise both
            // paths end in the same four-part form.
            if (includeDateIfPossible)
            {
                if (ReleaseDate.HasValue)
                {
                    return $"V{Major:D2}.{Minor:D2} B{Build:D2}.{Revision:D2} ({ReleaseDate.Value.ToString("d", cultureInfo)})";
                }
            }
            return $"V{Major:D2}.{Minor:D2} B{Build:D2}.{Revision:D2}";
        }

        /// <summary>
        /// Parses the <paramref name="versionString"/>.
        /// If the version string is null or empty, null is returned.
        /// </summary>
        public static Version Parse(string versionString)
        {
            // Whitespace-only input is treated like null and empty, returning null rather than
            // throwing.
            if (string.IsNullOrWhiteSpace(versionString))
            {
                return null;
            }

            // Everything below runs inside the try, so exceptions such as an impossible day or
            // month passed to DateTime end as a logged warning and a null result.
            try
            {
                DateTime? releaseDate = null;

                versionString = versionString.Trim();

                // Check if a date is there and format like v2.8 b1.8, 18-7-2022
                bool hasDate = Regex.IsMatch(versionString, "([vV])[0-9]+.[0-9]+ [bB][0-9]+.[0-9]+, [0-9]{1,2}-[0-9]{1,2}-[0-9]{4}");
                // With a date, the text before the first comma is kept as the version and the text
                // after it is read as day-month-year.
                if (hasDate)
                {
                    // Extract the date part and continue parsing the version
                    string[] split = versionString.Split(',');
                    versionString = split[0];

                    // The date text keeps its leading space, which int.TryParse accepts; if any
                    // part is not a number, the date is dropped and the version still parses.
                    string[] dateParts = split[1].Split('-');
                    if (dateParts.Length == 3 &&
                        int.TryParse(dateParts[0], out int day) &&
                        int.TryParse(dateParts[1], out int month) &&
                        int.TryParse(dateParts[2], out int year))
                    {
                        // DateTime takes year, month, day, so the day-first order of the input is
                        // reordered here; an out-of-range value throws and is caught below.
                        releaseDate = new DateTime(year, month, day);
                    }
                }

                // Unformat the regular version with the V and B
                versionString = versionString.Replace("V", "", StringComparison.InvariantCultureIgnoreCase);
                // Trace for "v2.8 b1.8": removing V gives "2.8 b1.8", turning B into a dot gives
                // "2.8 .1.8", and removing spaces gives "2.8..1.8".
                versionString = versionString.Replace("B", ".", StringComparison.InvariantCultureIgnoreCase);
                versionString = versionString.Replace(" ", "", StringComparison.InvariantCultureIgnoreCase);

                // RemoveEmptyEntries drops the empty piece between the double dots, so the trace
                // above yields 2, 8, 1, 8.
                string[] parts = versionString.Split('.', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    return null;
                }

                int major = default;
                int minor = 0;
                int build = 0;
                int revision = 0;

                // Any non-numeric part makes the whole result null rather than a partly filled
                // version.
                if (!int.TryParse(parts[0], out major))
                {
                    return null;
                }

                if (parts.Length > 1 && !int.TryParse(parts[1], out minor))
                {
                    return null;
                }
                if (parts.Length > 2 && !int.TryParse(parts[2], out build))
                {
                    return null;
                }
                if (parts.Length > 3 && !int.TryParse(parts[3], out revision))
                {
                    return null;
                }

                return releaseDate.HasValue ?
                    new Version(major, minor, build, revision, releaseDate.Value) :
                    new Version(major, minor, build, revision);
            }
            catch (Exception ex)
            {
                // The logged string may already have been rewritten by the normalizing steps
                // above.
                Logger.Default().Warn($"Failed to parse version string '{versionString}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Generates a simple version string that is shown to end users (includes the <see cref="ReleaseDate"/> if it is set).
        /// </summary>
        public override string ToString()
        {
            // Uses the UI culture, so the date text follows the user's language settings.
            return ToString(CultureInfo.CurrentUICulture, includeDateIfPossible: true);
        }

        /// <inheritdoc />
        public int CompareTo(Version? other)
        {
            // A non-null instance sorts after null, so null entries come first in an ascending
            // sort.
            if (other == null)
            {
                return 1; // Always greater when "other" is null, e.g. 1.0.0.0 > null
            }

            // Compare Major first
            if (Major < other.Major)
            {
                return -1;
            }
            if (Major > other.Major)
            {
                return 1;
            }

            // Major versions are equal, compare Minor
            if (Minor < other.Minor)
            {
                return -1;
            }
            if (Minor > other.Minor)
            {
                return 1;
            }

            // Minor versions are equal, compare Build
            if (Build < other.Build)
            {
                return -1;
            }
            if (Build > other.Build)
            {
                return 1;
            }

            // Build versions are equal, compare Revision
            if (Revision < other.Revision)
            {
                return -1;
            }
            if (Revision > other.Revision)
            {
                return 1;
            }

            // All parts are equal
            return 0;
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            // Equality matches CompareTo returning 0: only the four numbers decide, so two
            // versions that differ only in ReleaseDate are equal.
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj is null)
            {
                return false;
            }
            // An exact type check keeps equality symmetric; a System.Version or a derived type
            // never equals this one.
            if (obj.GetType() != typeof(Version))
            {
                return false;
            }
            Version other = (Version)obj;
            if (Major != other.Major)
            {
                return false;
            }
            if (Minor != other.Minor)
            {
                return false;
            }
            if (Build != other.Build)
            {
                return false;
            }
            if (Revision != other.Revision)
            {
                return false;
            }

            return true;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashes the same four fields that Equals compares, so equal instances always share a
            // hash code.
            return HashCode.Combine(Major, Minor, Build, Revision);
        }

        /// <inheritdoc />
        public static bool operator ==(Version? left, Version? right)
        {
            // Null equals only null; a non-null left side leaves a null right side to Equals,
            // which returns false.
            if (left is null)
            {
                return right is null;
            }
            return left.Equals(right);
        }

        /// <inheritdoc />
        public static bool operator !=(Version? left, Version? right)
        {
            return !(left == right);
        }

        /// <inheritdoc />
        public static bool operator <(Version? left, Version? right)
        {
            // Null sorts below any instance: null < v is true, null < null is false, and v < null
            // is false because CompareTo returns 1.
            return left is null ? right is not null : left.CompareTo(right) < 0;
        }

        /// <inheritdoc />
        public static bool operator <=(Version? left, Version? right)
        {
            // A null left side is always less than or equal, including to another null.
            return left is null || left.CompareTo(right) <= 0;
        }

        /// <inheritdoc />
        public static bool operator >(Version? left, Version? right)
        {
            // A null left side is never greater, while v > null is true.
            return left is not null && left.CompareTo(right) > 0;
        }

        /// <inheritdoc />
        public static bool operator >=(Version? left, Version? right)
        {
            // A null left side is greater than or equal only to null, mirroring the <= rule.
            return left is null ? right is null : left.CompareTo(right) >= 0;
        }
    }
}
