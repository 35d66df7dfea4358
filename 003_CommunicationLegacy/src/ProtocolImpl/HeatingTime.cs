/*
 * Holds a heating time list reply entry: an id, the Next flag and four phases, each phase being an
 * enabled flag with a start and an end counted in minutes.
 */
namespace Communication.Legacy.ProtocolImpl
{
    /// <summary>
    /// Reflects one heating phase of a Heating Time reply
    /// </summary>
    internal struct HeatingTimePhase
    {
        /// <summary>
        /// Checks if this heatingphase is activated
        /// </summary>
        public bool IsEnabled;

        /// <summary>
        /// Start of this heatingphase
        /// </summary>
        public int StartTotalMinutes;

        /// <summary>
        /// End of this heatingphase
        /// </summary>
        public int EndTotalMinutes;

        /// <inheritdoc />
        public override string ToString()
        {
            // Splits minutes into hours and minutes without zero padding, so a start of 425 and an
            // end of 1230 print as 7:5 - 20:30.
            int startHour = StartTotalMinutes / 60;
            int startMinutes = StartTotalMinutes % 60;
            int endHour = EndTotalMinutes / 60;
            int endMinutes = EndTotalMinutes % 60;

            return $"{startHour}:{startMinutes} - {endHour}:{endMinutes} {(IsEnabled ? "(ENABLED)" : "(disabled)")}";
        }
    }

    /// <summary>
    /// Reflects the structure of a Heating Time List reply
    /// </summary>
    internal struct HeatingTimeListEntryReply : IListEntry
    {
        public NextEntry Next;
        public short Id;
        public HeatingTimePhase Phase1;
        public HeatingTimePhase Phase2;
        public HeatingTimePhase Phase3;
        public HeatingTimePhase Phase4;

        /// <summary>
        /// True only when Next equals NextEntry.Yes.
        /// </summary>
        public bool HasFurtherEntries()
        {
            return Next == NextEntry.Yes;
        }
    }
}
