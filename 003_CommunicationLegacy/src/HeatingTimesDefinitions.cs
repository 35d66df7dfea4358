/*
 * Maps heating-time menu entries to the first index of their block of seven windows, chosen by the
 * entry's current and next level. GetHeatingTimesStartId picks a formula by the next level, and
 * IsHeatingTimeEntry accepts an entry only when it has the heating-time image id and that lookup
 * does not return -1.
 */
using Communication.Legacy.ProtocolImpl;

namespace Communication.Legacy
{
    internal static class HeatingTimesDefinitions
    {
        internal const short NUM_OF_WINDOWS = 7;

        internal static class Ltc3200
        {
            internal const byte IMAGE_ID_HEATING_TIME = 31;

            private static class NextLevelDefinitions
            {
                internal const short HOT_WATER_TANKS = 230;
                internal const short HEATING_CIRCUITS = 350;
                internal const short BUFFERS = 430;
                internal const short BOILERS = 103;
                internal const short CIRCUIT_PUMPS = 573;
            }

            /// <summary>
            /// Each next level has its own base level and block offset, and integer division
            /// truncates. Example: next level 350 with current level 3120 gives (20 / 10) * 7 + 8 *
            /// 7 = 70, while current level 3125 gives the same result. Any other next level leaves
            /// the result at -1.
            /// </summary>
            public static short GetHeatingTimesStartId(in short currentLevel, in short nextLevel)
            {
                var startId = -1;
                if (NextLevelDefinitions.HOT_WATER_TANKS == nextLevel) startId = (currentLevel - 2100) / 10 * NUM_OF_WINDOWS;

                else if (NextLevelDefinitions.HEATING_CIRCUITS == nextLevel) startId = (currentLevel - 3100) / 10 * NUM_OF_WINDOWS + 8 * NUM_OF_WINDOWS;

                else if (NextLevelDefinitions.BUFFERS == nextLevel) startId = (currentLevel - 4100) / 10 * NUM_OF_WINDOWS + 26 * NUM_OF_WINDOWS;

                else if (NextLevelDefinitions.BOILERS == nextLevel) startId = (currentLevel - 100) * NUM_OF_WINDOWS + 30 * NUM_OF_WINDOWS;

                else if (NextLevelDefinitions.CIRCUIT_PUMPS == nextLevel) startId = (currentLevel - 570) * NUM_OF_WINDOWS + 30 * NUM_OF_WINDOWS + NUM_OF_WINDOWS;

                return (short)startId;
            }

            public static bool IsHeatingTimeEntry(MenuListEntryReply menuEntry)
            {
                return menuEntry.ImageId == IMAGE_ID_HEATING_TIME && GetHeatingTimesStartId(menuEntry.CurrentLevel, menuEntry.NextLevel) != -1;
            }
        }
    }
}
