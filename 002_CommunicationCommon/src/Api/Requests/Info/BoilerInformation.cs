/*
 * Boiler and manufacturer ids, each starting at NOT_SET_VALUE (-1) until assigned.
 */
namespace Communication.Common.Api.Requests.Info
{
    public class BoilerInformation
    {
        public const long NOT_SET_VALUE = -1;

        public long BoilerId { get; set; } = NOT_SET_VALUE;
        public long ManufacturerId { get; set; } = NOT_SET_VALUE;
    }
}
