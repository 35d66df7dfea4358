/*
 * Pairs a boiler base type with an optional full type name and produces the display name,
 * preferring the full name and otherwise mapping the base type to its model label.
 */
namespace Communication.Common.Data
{
    public class BoilerTypeInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BoilerTypeInfo"/> class.
        /// </summary>
        /// <param name="baseType">The boiler base type name only, e.g. "TMC"</param>
        /// <param name="fullType">The boiler full type name, including language prefix</param>
        public BoilerTypeInfo(BoilerType baseType, string fullType = "")
        {
            this.BaseType = baseType;
            // A null full name is stored as empty, so FullTypeName is never null and ToString
            // falls through to the base type mapping.
            this.FullTypeName = fullType ?? string.Empty;
        }

        /// <summary>
        /// Gets the boiler base type name only, e.g. "TMC"
        /// </summary>
        public BoilerType BaseType { get; }

        /// <summary>
        /// Gets the boiler full type name, including language prefix
        /// </summary>
        public string FullTypeName { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Whitespace-only names count as missing; e.g. a full name of two spaces with base
            // type TM320_500 yields TM 320-500.
            if (!string.IsNullOrWhiteSpace(this.FullTypeName))
            {
                return this.FullTypeName;
            }

            // Unknown and any value not listed both produce an empty string, so a BoilerType
            // member without a case here prints nothing.
            return this.BaseType switch
            {
                BoilerType.Unknown => string.Empty,
                BoilerType.F2 => "F2",
                BoilerType.TMC => "TMC",
                BoilerType.P2 => "P2",
                BoilerType.P4 => "P4",
                BoilerType.S1 => "S1",
                BoilerType.S3 => "S3",
                BoilerType.S4 => "S4",
                BoilerType.FHG => "FHG",
                BoilerType.TX => "TX",
                BoilerType.T4 => "T4",
                BoilerType.SPDual => "SP Dual",
                BoilerType.SPDualCompact => "SP Dual Compact",
                BoilerType.P1 => "P1",
                BoilerType.TI => "TI",
                BoilerType.LM750_1000 => "LM 750-1000",
                BoilerType.TM150_250 => "TM 150-250",
                BoilerType.TM320_500 => "TM 320-500",
                BoilerType.T4NxG => "T4 NxG",
                BoilerType.NxG => "NxG",
                _ => string.Empty,
            };
        }
    }
}
