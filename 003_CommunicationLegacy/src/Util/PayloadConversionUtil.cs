using System.Diagnostics.CodeAnalysis;

using Communication.Common.Api.Requests;
using Communication.Legacy.ProtocolImpl;

namespace Communication.Legacy.Util
{
    /// <summary>
    ///     Class containing utility methods for conversion between <see cref="System.Enum" />s defining the communication protocol and
    ///     additional projects based on the adapter pattern.
    /// </summary>
    internal static class PayloadConversionUtil
    {
        /// <summary>
        ///     Converts an object of type <see cref="HeatingTimePhase" /> to an object of type <see cref="TimeFrameLegacy" />.
        /// </summary>
        /// <param name="legacyType">The object to convert.</param>
        /// <returns>A converted object.</returns>
        public static TimeFrameLegacy ToCommonType(this HeatingTimePhase legacyType)
        {
            // Start and end are taken over unchanged as total minutes.
            return new TimeFrameLegacy(legacyType.StartTotalMinutes, legacyType.EndTotalMinutes, legacyType.IsEnabled);
        }

        /// <summary>
        ///     Converts an object of type <see cref="TimeFrameLegacy" /> to an object of type <see cref="HeatingTimePhase" />.
        /// </summary>
        /// <param name="commonType">The object to convert.</param>
        /// <returns>A converted object.</returns>
        public static HeatingTimePhase ToLegacyType(this TimeFrameLegacy commonType)
        {
            // Copies the enabled flag and the start and end times in total minutes one to one,
            // reversing ToCommonType.
            return new HeatingTimePhase
                   {
                       IsEnabled = commonType.IsEnabled, StartTotalMinutes = commonType.StartTotalMinutes,
                       EndTotalMinutes = commonType.EndTotalMinutes
                   };
        }
    }
}
