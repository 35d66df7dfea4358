/*
 * Names value ids and string identifiers that carry fixed meanings in the legacy protocol. The
 * counter helpers recognise five fixed counter ids and map each to its SetCounterMode, and every
 * other id counts as not fixed.
 */
namespace Communication.Legacy.ProtocolImpl
{
    internal static class ReservedValueIds
    {
        public static class CounterValues
        {
            public const short ID_IGNITION_STARTS = 114;
            public const short ID_COLLECTOR_OPERATING_HOURS = 204;
            public const short ID_FIRE_PRESERVATION_COUNTER = 115;
            public const short ID_OPERATING_HOURS = 98;
            public const short ID_PELLETS_FILL_LEVEL = 113;

            public const int PELLETS_FILL_LEVEL_MAX = 100;

            /// <summary>
            /// True for exactly the five ID_ constants above; these constants must stay distinct,
            /// because duplicate case labels do not compile.
            /// </summary>
            public static bool IsFixedIdCounterValue(short id)
            {
                switch (id)
                {
                    case ID_OPERATING_HOURS:
                    case ID_IGNITION_STARTS:
                    case ID_COLLECTOR_OPERATING_HOURS:
                    case ID_FIRE_PRESERVATION_COUNTER:
                    case ID_PELLETS_FILL_LEVEL:
                        return true;
                }
                return false;
            }

            /// <summary>
            /// The guard returns Undefined for any id that is not fixed, and the switch maps each
            /// remaining id to its mode. Example: 98 gives OperatingHours, while 99 gives
            /// Undefined.
            /// </summary>
            public static SetCounterMode GetModeForFixedIdCounterValue(short id)
            {
                if (!IsFixedIdCounterValue(id)) return SetCounterMode.Undefined;

                switch (id)
                {
                    case ID_IGNITION_STARTS:
                        return SetCounterMode.IgnitionStarts;
                    case ID_COLLECTOR_OPERATING_HOURS:
                        return SetCounterMode.CollectorOperatingHours;
                    case ID_FIRE_PRESERVATION_COUNTER:
                        return SetCounterMode.FirePreservationCounter;
                    case ID_OPERATING_HOURS:
                        return SetCounterMode.OperatingHours;
                    case ID_PELLETS_FILL_LEVEL:
                        return SetCounterMode.PelletsLevel;

                    default:
                        return SetCounterMode.Undefined;
                }
            }
        }

        public static class StatusValues
        {
            /// <summary>
            /// String identifiers, unlike the numeric counter ids above.
            /// </summary>
            public const string BOILER_PLANT_STATUS_VALUE_ID = "boiler_plant_status";
            public const string BOILER_STATUS_VALUE_ID = "boiler_status";
        }

        public static class Units
        {
            public const string RESERVED_UNIT_PERCENTAGE = "reserved_unit_percentage";
        }
    }
}
