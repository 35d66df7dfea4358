/*
 * Groups constants for four option menus, each pairing a menu level with a configuration code
 * index, and returns those four levels as one array.
 */
namespace Communication.Legacy
{
    /// <summary>
    /// Collection of constants to explore and configure the legacy configuration menu.
    /// </summary>
    internal static class ConfigurationMenuDefinitions
    {
        internal static int[] GetNotIgnoredNextLevelsForOptionMenus()
        {
            // A new array is built on every call, so a caller may change it without affecting
            // others; the order is boiler, heating circuit, buffer, solar (631, 641, 651, 661).
            return new int[]
            {
                BoilerOptions.NEXT_LEVEL, // Boiler Options
                HeatingCircuitOptions.NEXT_LEVEL, // Heating Circuit Options
                BufferOptions.NEXT_LEVEL, // Buffer Options
                SolarOptions.NEXT_LEVEL, // Solar Options
            };
        }

        internal static class BoilerOptions
        {
            internal const int NEXT_LEVEL = 631;
            internal const byte CONFIG_CODES_INDEX = 3;
        }

        internal static class HeatingCircuitOptions
        {
            internal const int NEXT_LEVEL = 641;
            internal const byte CONFIG_CODES_INDEX = 4;
        }

        internal static class BufferOptions
        {
            internal const int NEXT_LEVEL = 651;
            internal const byte CONFIG_CODES_INDEX = 6;
        }

        internal static class SolarOptions
        {
            internal const int NEXT_LEVEL = 661;
            internal const byte CONFIG_CODES_INDEX = 7;
        }
    }
}
