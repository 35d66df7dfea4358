/*
 * Four reset modes with explicit values 0 to 3, so each member's number stays fixed if members are
 * reordered.
 */
namespace Communication.Common.Api.Requests.Reset
{
    public enum ResetMethod
    {
        UseDefaultMaterials = 0,
        UseBoilerDefaultValues = 1,
        EepromReset = 2,
        FactoryReset = 3,
    }
}
