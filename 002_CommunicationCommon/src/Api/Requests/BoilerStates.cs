/*
 * Lists the boiler states the client may write and defines the numeric boiler state values.
 * GetWritableStates builds a fresh read-only list on every call, so no caller can change the list
 * another caller sees. Its order is Automatic, ExtraHeating, ExtraLoading, which differs from the
 * numeric order.
 */
using System.Collections.Generic;

namespace Communication.Common.Api.Requests
{
    /// <summary>
    /// Provides information about states in this context..
    /// </summary>
    public static class BoilerStates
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
            BoilerStates.State.Automatic,
            BoilerStates.State.ExtraHeating,
            BoilerStates.State.ExtraLoading,
        }.AsReadOnly();

        /// <summary>
        /// Describes the possible states of the boiler.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// The boiler is heating its hearts desire.
            /// </summary>
            Automatic = 0,

            /// <summary>
            /// The boiler is heating the water.
            /// </summary>
            ExtraLoading = 1,

            /// <summary>
            /// The boiler is heating on a fixed temperature.
            /// </summary>
            ExtraHeating = 2,

            /// <summary>
            /// HolidayProgram has a value but is left out of GetWritableStates, so it is not among
            /// the states offered for writing.
            /// </summary>
            HolidayProgram = 3,
        }
    }
}
