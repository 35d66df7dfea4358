/*
 * Warning is 0 here, while WARNING is 1 in FacilityErrorItemSeverity.
 */
namespace Communication.REST.ModelApi.Data.v0_2_5.Generated
{
    enum ErrorSeverity
    {
        Warning,
        Fault,
        Alarm
    }
}
