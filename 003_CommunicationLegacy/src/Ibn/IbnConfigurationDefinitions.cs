using System.Collections.Generic;

namespace Communication.Legacy.Ibn
{
    /// <summary>
    /// Fixed texts of the IBN configuration file.
    /// </summary>
    internal static class IbnConfigurationDefinitions
    {
        internal static class ConfigCodesSection
        {
            /// <summary>
            /// Names of the configuration code groups, by group number, as the displays show them.
            /// </summary>
            internal static class GroupNames
            {
                public static Dictionary<int, string> Ltc3200GroupNames()
                {
                    return new Dictionary<int, string>
                    {
                        { ConfigurationMenuDefinitions.BoilerOptions.CONFIG_CODES_INDEX, "Kessel" },
                        { ConfigurationMenuDefinitions.HeatingCircuitOptions.CONFIG_CODES_INDEX, "Heizkreis" },
                        { ConfigurationMenuDefinitions.BufferOptions.CONFIG_CODES_INDEX, "Puffer" },
                        { ConfigurationMenuDefinitions.SolarOptions.CONFIG_CODES_INDEX, "Solar" },
                    };
                }

                /// <summary>
                /// The SPS displays use the same group names.
                /// </summary>
                public static Dictionary<int, string> Sps4000GroupNames()
                {
                    return Ltc3200GroupNames();
                }
            }
        }
    }
}
