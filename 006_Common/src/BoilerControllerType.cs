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
        /// <summary>No controller type chosen (yet).</summary>
        Unknown = -1,
        /// <summary>The connection assistant's entries, kept out of the connection history.</summary>
        ConnectionAssistant = 4,
        /// <summary>
        /// Because every value is explicit, reordering members does not change their numbers.
        /// </summary>
        DevelopmentConnectionStub = 255,
    }
}
