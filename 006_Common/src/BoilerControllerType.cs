/*
 * Lists the kinds of boiler controller the tool tells apart, each with a fixed numeric value.
 */
namespace Common
{
    public enum BoilerControllerType
    {
        Ltc3200 = 0,
        Sps4000 = 1,
        Nxg = 2,
        Modbus = 3,
        /// <summary>
        /// Because every value is explicit, reordering members does not change their numbers.
        /// </summary>
        DevelopmentConnectionStub = 255,
    }
}
