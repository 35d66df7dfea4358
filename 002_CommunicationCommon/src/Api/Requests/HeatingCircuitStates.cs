using System.Collections.Generic;

namespace Communication.Common.Api.Requests
{
    /// <summary>
    /// Provides information about states in this context..
    /// </summary>
    public static class HeatingCircuitStates
    {
        /// <summary>
        /// Returns a list of <see cref="State"/>s that are writable/settable.<br />
        /// When you pass one of these to the web service, you shouldn't get an exception about an unexpected value when setting one of these values.
        /// </summary>
        /// <returns>
        /// A new collection containing the preferrably actually understandable states
        /// </returns>
        public static IReadOnlyList<State> GetWritableStates() => new List<State>()
        {
            HeatingCircuitStates.State.Off,
            HeatingCircuitStates.State.Automatic,
            HeatingCircuitStates.State.ExtraHeating,
            HeatingCircuitStates.State.Lowering,
            HeatingCircuitStates.State.PermaLowering,
            HeatingCircuitStates.State.Party,
        }.AsReadOnly();

        /// <summary>
        /// Describes the possible states of a heating circuit.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// The boiler is turned off
            /// </summary>
            Off = 0,

            /// <summary>
            /// The boiler is heating its heartsdesire
            /// </summary>
            Automatic = 1,

            /// <summary>
            /// The boiler is heating the water
            /// </summary>
            ExtraHeating = 2,

            /// <summary>
            /// The boiler is heating everything on *low* temperature
            /// </summary>
            Lowering = 3,

            /// <summary>
            /// The boiler is heating on a fixed temperature
            /// </summary>
            PermaLowering = 4, // enforce low temp

            /// <summary>
            /// The boiler is heating on a fixed temperature
            /// </summary>
            Party = 5, // enforce high temp with timer

            /// <summary>
            /// The boiler is heating on a fixed temperature
            /// </summary>
            PermaPartyViaFra = 6, // enforce high temp longterm

            /// <summary>
            /// The boiler is heating on a fixed temperature
            /// </summary>
            HolidayProgram = 7,

            /// <summary>
            /// The boiler is in warmup program - means it is heating partly to reduce corrosion in boiler
            /// </summary>
            WarmUpProgramActive = 8,

            /// <summary>
            /// The boiler is heating on a fixed temperature
            /// </summary>
            External = 9, // enable external mode

            /// <summary>
            /// The boiler is heating on a fixed temperature
            /// </summary>
            ChimneySweepActive = 10,

            /// <summary>
            /// The boiler is turned off
            /// </summary>
            OffViaFra = 11,

            /// <summary>
            /// The boiler is heating everything on *low* temperature
            /// </summary>
            PermaLoweringViaFra = 12,

            /// <summary>
            /// The boiler is heating its heartsdesire
            /// </summary>
            AutoViaThermostat = 13,
        }
    }
}
