using System;

namespace Communication.REST.State.States
{
    /// <summary>
    /// Data structure to use as key in <see cref="SessionManager" />.
    /// </summary>
    internal readonly struct StateTransitionTrigger : IEquatable<StateTransitionTrigger>
    {
        /// <summary>
        /// Gets the current state.
        /// </summary>
        public State SourceState { get; }

        /// <summary>
        /// Gets the event.
        /// </summary>
        public Event Event { get; }

        /// <summary>
        /// Initializes a new instance of <see cref="StateTransitionTrigger" />.
        /// </summary>
        /// <param name="sourceState">
        /// The current state.
        /// </param>
        /// <param name="event">
        /// The event.
        /// </param>
        public StateTransitionTrigger( State sourceState, Event @event )
        {
            SourceState = sourceState;
            Event       = @event;
        }

        #region Equality

        /// <inheritdoc />
        public bool Equals( StateTransitionTrigger other )
        {
            return SourceState == other.SourceState && Event == other.Event;
        }

        /// <inheritdoc/>
        public override bool Equals( object? obj )
        {
            return obj is StateTransitionTrigger other && Equals(other);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return HashCode.Combine((int)SourceState, (int)Event);
        }

        /// <summary>
        /// Checks for equality.
        /// </summary>
        /// <param name="left">The left operand.</param>
        /// <param name="right">The right operand.</param>
        /// <returns>Returns whether the two operands are equal.</returns>
        public static bool operator ==( StateTransitionTrigger left, StateTransitionTrigger right )
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Checks for equality.
        /// </summary>
        /// <param name="left">The left operand.</param>
        /// <param name="right">The right operand.</param>
        /// <returns>Returns whether the two operands are <b>not</b> equal.</returns>
        public static bool operator !=( StateTransitionTrigger left, StateTransitionTrigger right )
        {
            return !left.Equals(right);
        }

        #endregion
    }
}
