/*
 * Values run from Sunday = 0 to Saturday = 6, the same numbering as System.DayOfWeek.
 */
namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    enum Weekdays
    {
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday
    }
}
