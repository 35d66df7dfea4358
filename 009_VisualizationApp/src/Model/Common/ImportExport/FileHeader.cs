/*
 * Holds the immutable header of an exported data file, and lets callers create, copy, compare,
 * print and date it. Headers are only made through the nested Builder. Its setters fill nullable
 * fields, and Build hands all of them to the private constructor. The constructor turns missing
 * strings into empty strings and a missing address into a new Address, while absent numbers and
 * enum values stay null. CreateBuilder(header) loads an existing header back into a builder so
 * single fields can be changed before building again. Equality, hashing and ToString cover the
 * same constructor fields, and the settable ChecksumState is left out of all three.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Data;
using Visualization.App.Model.Common.ImportExport.Checksum;
using Version = Communication.Common.Data.Version;
using BoilerControllerType = Common.BoilerControllerType;

namespace Visualization.App.Model.Common.ImportExport
{
    public class FileHeader : IEquatable<FileHeader>
    {
        /// <summary>
        /// Builder.SetTimestamp(DateTime) writes this pattern, and it is tried first when reading.
        /// With InvariantCulture the colon is a plain colon, so the text is day first, then
        /// two-digit hours, minutes and seconds separated by colons.
        /// </summary>
        public const string DEFAULT_TIMESTAMP_FORMAT = "dd.MM.yyyy HH:mm:ss";

        /// <summary>
        /// Private, so every instance comes from Builder.Build. The argument order must match the
        /// call in Build exactly. Many neighbouring parameters share a type (three longs, many
        /// strings), so a swap would still compile.
        /// </summary>
        private FileHeader(FileType? fileType, int? fileTypeVersion,
            string? exporterSoftwareInfo, long? customerId, string? timestamp,
            Version? controllerSoftwareVersion, BoilerControllerType? controllerType,
            string? boilerState, string? systemState,
            long? orderId, long? boilerId, long? equipmentId, string? material, int? waterVolumeContent,
            string? boilerName, string? boilerType, string? softwareLock, string? technician,
            string? customerLastName, string? customerFirstName, Address? customerAddress)
        {
            FileType = fileType;
            FileTypeVersion = fileTypeVersion;
            // From here on the string properties are never null, so Equals and callers can compare
            // them without null checks. An unset string and an empty one end up the same.
            ExporterSoftwareInfo = exporterSoftwareInfo ?? string.Empty;
            CustomerId = customerId;
            Timestamp = timestamp ?? string.Empty;
            ControllerSoftwareVersion = controllerSoftwareVersion;
            ControllerType = controllerType;
            BoilerState = boilerState ?? string.Empty;
            SystemState = systemState ?? string.Empty;
            OrderId = orderId;
            BoilerId = boilerId;
            EquipmentId = equipmentId;
            Material = material ?? string.Empty;
            WaterVolumeContent = waterVolumeContent;
            BoilerName = boilerName ?? string.Empty;
            BoilerType = boilerType ?? string.Empty;
            SoftwareLock = softwareLock ?? string.Empty;
            Technician = technician ?? string.Empty;
            CustomerLastName = customerLastName ?? string.Empty;
            CustomerFirstName = customerFirstName ?? string.Empty;
            // A missing address becomes a new default Address, so CustomerAddress is never null.
            CustomerAddress = customerAddress ?? new Address();
        }


        public static Builder CreateBuilder() { return new Builder(); }

        /// <summary>
        /// Returns a builder loaded with every field of the given header, or an empty builder for
        /// null. One value can then be changed and a new header built while the original stays as
        /// it was.
        /// </summary>
        public static Builder CreateBuilder([AllowNull] FileHeader header)
        {
            if (header == null) { return new Builder(); }
            var builder = new Builder();

            // Nullable value fields are copied only when present, because the setters take
            // non-nullable values. An absent one leaves the builder field null, and Build passes
            // null on.
            if (header.FileType.HasValue) { builder.SetFileType(header.FileType.Value); }
            if (header.FileTypeVersion.HasValue) { builder.SetFileTypeVersion(header.FileTypeVersion.Value); }
            if (header.CustomerId.HasValue) { builder.SetCustomerId(header.CustomerId.Value); }
            if (header.ControllerType.HasValue) { builder.SetControllerType(header.ControllerType.Value); }
            if (header.OrderId.HasValue) { builder.SetOrderId(header.OrderId.Value); }
            if (header.BoilerId.HasValue) { builder.SetBoilerId(header.BoilerId.Value); }
            if (header.EquipmentId.HasValue) { builder.SetEquipmentId(header.EquipmentId.Value); }
            if (header.WaterVolumeContent.HasValue) { builder.SetWaterVolumeContent(header.WaterVolumeContent.Value); }
            // The address is cloned, so the new header does not share the source's Address
            // instance. ControllerSoftwareVersion below is passed as the same reference.
            if (header.CustomerAddress != null) { builder.SetCustomerAddress((Address) header.CustomerAddress.Clone()); }
            // Strings need no check, since the constructor already made them non-null; empty ones
            // are copied as empty.
            builder.SetExporterSoftwareInfo(header.ExporterSoftwareInfo);
            builder.SetTimestamp(header.Timestamp);
            builder.SetControllerSoftwareVersion(header.ControllerSoftwareVersion);
            builder.SetBoilerState(header.BoilerState);
            builder.SetSystemState(header.SystemState);
            builder.SetMaterial(header.Material);
            builder.SetBoilerName(header.BoilerName);
            builder.SetBoilerType(header.BoilerType);
            builder.SetSoftwareLock(header.SoftwareLock);
            builder.SetTechnician(header.Technician);
            builder.SetCustomerName(header.CustomerLastName, header.CustomerFirstName);

            // ChecksumState is not part of the builder, so a header rebuilt from here starts with
            // the default ChecksumState value.
            return builder;
        }



        /// <summary>
        /// Note that this should only be used together with <see cref="FileType.BoilerData"/>. 
        /// PriroLix_Player always uses <see cref="DEFAULT_TIMESTAMP_FORMAT"/>, but several other 
        /// software formats also exist in older Boiler Data files. Other file types always use 
        /// <see cref="DEFAULT_TIMESTAMP_FORMAT"/>.
        /// </summary>
        public bool TryGetTimestampAsDatetime(out DateTime timestamp)
        {
            // UnixEpoch is what callers get whenever parsing fails, so they must check the
            // returned bool rather than the timestamp.
            timestamp = DateTime.UnixEpoch;
            // Empty or blank text fails at once without trying any pattern.
            if (string.IsNullOrWhiteSpace(Timestamp)) { return false; }

            try
            {
                // eg:   "20.03.2018 17:07"
                // eg:   "09.08.2018 11-28-00"
                // eg:   "09.08.2018 11-28"
                // eg:   "31.07.2018"

                DateTime? TryParse(string pattern)
                {
                    // Exact parsing: the trimmed text must match the whole pattern, with extra
                    // inner whitespace allowed. The result has DateTimeKind.Unspecified, so it is
                    // neither local time nor UTC.
                    if (DateTime.TryParseExact(Timestamp.Trim(), pattern, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var value))
                    {
                        return value;
                    }
                    else
                    {
                        return null;
                    }
                }

                // The patterns cannot match the same text, so their order only decides which is
                // tried first. For example, a time part 17:07 fails here because it has no
                // seconds, and the next pattern reads it with seconds set to zero.
                var defaultParse = TryParse(DEFAULT_TIMESTAMP_FORMAT);
                if (defaultParse != null)
                {
                    timestamp = defaultParse.Value;
                    return true;
                }

                var custom1Parse = TryParse("dd.MM.yyyy HH:mm");
                if (custom1Parse != null)
                {
                    timestamp = custom1Parse.Value;
                    return true;
                }

                // Dash-separated times: a time part 11-28-00 matches here, while 11-28 falls
                // through to the next pattern.
                var custom2Parse = TryParse("dd.MM.yyyy HH-mm-ss");
                if (custom2Parse != null)
                {
                    timestamp = custom2Parse.Value;
                    return true;
                }

                var custom3Parse = TryParse("dd.MM.yyyy HH-mm");
                if (custom3Parse != null)
                {
                    timestamp = custom3Parse.Value;
                    return true;
                }

                // Date-only text gives midnight of that day.
                var custom4Parse = TryParse("dd.MM.yyyy");
                if (custom4Parse != null)
                {
                    timestamp = custom4Parse.Value;
                    return true;
                }

                // In a format string, '/' stands for the culture's date separator, and
                // InvariantCulture uses '/', so this matches slash-separated dates.
                var custom5Parse = TryParse("dd/MM/yyyy");
                if (custom5Parse != null)
                {
                    timestamp = custom5Parse.Value;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            // Reached when no pattern matched, with timestamp still set to the epoch.
            return false;
        }

        /// <summary>
        /// Prints one Name=value line per constructor field in declaration order. Absent values
        /// print as nothing after '=', and ChecksumState is not printed.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(nameof(FileType)).Append("=").AppendLine(FileType?.ToString() ?? "");
            sb.Append(nameof(FileTypeVersion)).Append("=").AppendLine(FileTypeVersion?.ToString() ?? string.Empty);
            sb.Append(nameof(ExporterSoftwareInfo)).Append("=").AppendLine(ExporterSoftwareInfo ?? string.Empty);
            sb.Append(nameof(CustomerId)).Append("=").AppendLine(CustomerId?.ToString() ?? string.Empty);
            sb.Append(nameof(Timestamp)).Append("=").AppendLine(Timestamp ?? string.Empty);
            sb.Append(nameof(ControllerSoftwareVersion)).Append("=").AppendLine(ControllerSoftwareVersion?.ToString() ?? string.Empty);
            sb.Append(nameof(ControllerType)).Append("=").AppendLine(ControllerType?.ToString() ?? string.Empty);
            sb.Append(nameof(BoilerState)).Append("=").AppendLine(BoilerState ?? string.Empty);
            sb.Append(nameof(SystemState)).Append("=").AppendLine(SystemState ?? string.Empty);
            sb.Append(nameof(OrderId)).Append("=").AppendLine(OrderId?.ToString() ?? string.Empty);
            sb.Append(nameof(BoilerId)).Append("=").AppendLine(BoilerId?.ToString() ?? string.Empty);
            sb.Append(nameof(EquipmentId)).Append("=").AppendLine(EquipmentId?.ToString() ?? string.Empty);
            sb.Append(nameof(Material)).Append("=").AppendLine(Material ?? string.Empty);
            sb.Append(nameof(WaterVolumeContent)).Append("=").AppendLine(WaterVolumeContent?.ToString() ?? string.Empty);
            sb.Append(nameof(BoilerName)).Append("=").AppendLine(BoilerName ?? string.Empty);
            sb.Append(nameof(BoilerType)).Append("=").AppendLine(BoilerType ?? string.Empty);
            sb.Append(nameof(SoftwareLock)).Append("=").AppendLine(SoftwareLock ?? string.Empty);
            sb.Append(nameof(Technician)).Append("=").AppendLine(Technician ?? string.Empty);
            sb.Append(nameof(CustomerLastName)).Append("=").AppendLine(CustomerLastName ?? string.Empty);
            sb.Append(nameof(CustomerFirstName)).Append("=").AppendLine(CustomerFirstName ?? string.Empty);
            sb.Append(nameof(CustomerAddress)).Append("=").AppendLine(CustomerAddress?.ToString() ?? string.Empty);

            return sb.ToString();
        }

        /// <summary>
        /// Null when the builder never set it. The nullable value properties keep absence this way,
        /// while the string properties turn it into empty text.
        /// </summary>
        public FileType? FileType { get; }

        public int? FileTypeVersion { get; }

        public string ExporterSoftwareInfo { get; }

        public long? CustomerId { get; }

        /// <summary>
        /// Timestamp in unspecified format like "20.03.2018 16:34". See <see cref="TryGetTimestampAsDatetime(out DateTime)"/> for parsing notes.
        /// </summary>
        public string Timestamp { get; }

        public Version? ControllerSoftwareVersion { get; }

        public BoilerControllerType? ControllerType { get; }

        public string BoilerState { get; }

        public string SystemState { get; }

        public long? OrderId { get; }

        public long? BoilerId { get; }

        public long? EquipmentId { get; }

        public string Material { get; }

        public int? WaterVolumeContent { get; }

        public string BoilerName { get; }

        public string BoilerType { get; }

        public string SoftwareLock { get; }

        public string Technician { get; }

        public string CustomerLastName { get; }

        public string CustomerFirstName { get; }
        
        public Address CustomerAddress { get; }

        /// <summary>
        /// The only mutable member. The constructor, builder, ToString, Equals and GetHashCode all
        /// ignore it, so changing it never alters the equality or hash of a header kept in a set or
        /// dictionary.
        /// </summary>
        public ChecksumState ChecksumState { get; set; }


        #region Equals

        /// <summary>
        /// Compares every constructor field. Strings use ==, which is ordinal and case-sensitive.
        /// Nullable values are equal when both are null or both hold the same value. Version and
        /// Address go through object.Equals, which treats two nulls as equal and otherwise calls
        /// their own Equals.
        /// </summary>
        public bool Equals(FileHeader? other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return FileType == other.FileType && 
                   FileTypeVersion == other.FileTypeVersion && 
                   ExporterSoftwareInfo == other.ExporterSoftwareInfo && 
                   CustomerId == other.CustomerId && 
                   Timestamp == other.Timestamp && 
                   Equals(ControllerSoftwareVersion, other.ControllerSoftwareVersion) && 
                   ControllerType == other.ControllerType && 
                   BoilerState == other.BoilerState && 
                   SystemState == other.SystemState && 
                   OrderId == other.OrderId && 
                   BoilerId == other.BoilerId && 
                   EquipmentId == other.EquipmentId && 
                   Material == other.Material && 
                   WaterVolumeContent == other.WaterVolumeContent && 
                   BoilerName == other.BoilerName && 
                   BoilerType == other.BoilerType && 
                   SoftwareLock == other.SoftwareLock && 
                   Technician == other.Technician && 
                   CustomerLastName == other.CustomerLastName && 
                   CustomerFirstName == other.CustomerFirstName && 
                   Equals(CustomerAddress, other.CustomerAddress);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact runtime type check: an instance of a derived class never equals a plain
            // FileHeader, which keeps equality symmetric.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((FileHeader) obj);
        }

        /// <summary>
        /// Hashes exactly the fields Equals compares, in the same order, and likewise leaves out
        /// ChecksumState.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = new HashCode();
            hashCode.Add(FileType);
            hashCode.Add(FileTypeVersion);
            hashCode.Add(ExporterSoftwareInfo);
            hashCode.Add(CustomerId);
            hashCode.Add(Timestamp);
            hashCode.Add(ControllerSoftwareVersion);
            hashCode.Add(ControllerType);
            hashCode.Add(BoilerState);
            hashCode.Add(SystemState);
            hashCode.Add(OrderId);
            hashCode.Add(BoilerId);
            hashCode.Add(EquipmentId);
            hashCode.Add(Material);
            hashCode.Add(WaterVolumeContent);
            hashCode.Add(BoilerName);
            hashCode.Add(BoilerType);
            hashCode.Add(SoftwareLock);
            hashCode.Add(Technician);
            hashCode.Add(CustomerLastName);
            hashCode.Add(CustomerFirstName);
            hashCode.Add(CustomerAddress);
            return hashCode.ToHashCode();
        }

        public static bool operator ==(FileHeader? left, FileHeader? right)
        {
            // object.Equals returns true for two nulls and false when only one side is null.
            // Otherwise it calls the virtual Equals(object) above.
            return Equals(left, right);
        }

        public static bool operator !=(FileHeader? left, FileHeader? right)
        {
            return !Equals(left, right);
        }
        #endregion

        /// <summary>
        /// Every setter returns this, so calls can be chained. Fields left unset stay null, and the
        /// constructor then gives empty text or a new Address. Build may be called repeatedly. Each
        /// call makes a new header from the current values, and the headers share the same Address
        /// and Version instances.
        /// </summary>
        public class Builder
        {
            private FileType? _FileType;
            private int? _FileTypeVersion;
            private string? _ExporterSoftwareInfo;
            private long? _CustomerId;
            private string? _Timestamp;
            private Version? _ControllerSoftwareVersion;
            private BoilerControllerType? _ControllerType;
            private string? _BoilerState;
            private string? _SystemState;
            private long? _OrderId;
            private long? _BoilerId;
            private long? _EquipmentId;
            private string? _Material;
            private int? _WaterVolumeContent;
            private string? _BoilerName;
            private string? _BoilerType;
            private string? _SoftwareLock;
            private string? _Technician;
            private string? _CustomerLastName;
            private string? _CustomerFirstName;
            private Address? _CustomerAddress;

            public Builder SetFileType(FileType value) { _FileType = value; return this; }

            public Builder SetFileTypeVersion(int value) { _FileTypeVersion = value; return this; }

            public Builder SetExporterSoftwareInfo(string value) { _ExporterSoftwareInfo = value; return this; }

            public Builder SetCustomerId(long value) { _CustomerId = value; return this; }

            public Builder SetBoilerId(long value) { _BoilerId = value; return this; }

            /// <summary>
            /// Stored as given and not checked against any pattern, so TryGetTimestampAsDatetime
            /// may later fail on it.
            /// </summary>
            public Builder SetTimestamp(string value) { _Timestamp = value; return this; }

            /// <summary>
            /// Formats the timestamp to be compatible with PriroLix Player.
            /// </summary>
            public Builder SetTimestamp(DateTime value) { _Timestamp = value.ToString(DEFAULT_TIMESTAMP_FORMAT, CultureInfo.InvariantCulture); return this; }

            public Builder SetControllerSoftwareVersion(Version value) { _ControllerSoftwareVersion = value; return this; }

            public Builder SetControllerType(BoilerControllerType value) { _ControllerType = value; return this; }

            public Builder SetBoilerState(string value) { _BoilerState = value; return this; }

            public Builder SetSystemState(string value) { _SystemState = value; return this; }

            public Builder SetOrderId(long value) { _OrderId = value; return this; }

            public Builder SetEquipmentId(long value) { _EquipmentId = value; return this; }

            public Builder SetMaterial(string value) { _Material = value; return this; }

            public Builder SetWaterVolumeContent(int value) { _WaterVolumeContent = value; return this; }

            public Builder SetBoilerName(string value) { _BoilerName = value; return this; }

            public Builder SetBoilerType(string value) { _BoilerType = value; return this; }

            public Builder SetSoftwareLock(string value) { _SoftwareLock = value; return this; }

            public Builder SetTechnician(string value) { _Technician = value; return this; }

            /// <summary>
            /// Sets both names in one call; null for either becomes empty text after Build.
            /// </summary>
            public Builder SetCustomerName(string? lastName, string? firstName)
            {
                _CustomerLastName = lastName;
                _CustomerFirstName = firstName;
                return this;
            }

            /// <summary>
            /// Stores the reference without copying, so the built header holds this same instance.
            /// </summary>
            public Builder SetCustomerAddress(Address? address)
            {
                _CustomerAddress = address;
                return this;
            }


            public FileHeader Build()
            {
                return new FileHeader(_FileType, _FileTypeVersion, _ExporterSoftwareInfo, _CustomerId, _Timestamp, _ControllerSoftwareVersion, _ControllerType, _BoilerState, _SystemState, _OrderId, _BoilerId, _EquipmentId, _Material, _WaterVolumeContent, _BoilerName, _BoilerType, _SoftwareLock, _Technician, _CustomerLastName, _CustomerFirstName, _CustomerAddress);
            }
        }
    }
}
