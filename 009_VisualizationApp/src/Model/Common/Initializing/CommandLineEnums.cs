namespace Visualization.App.Model.Common.Initializing
{
    /// <summary>
    /// The connection mode given on the command line; Invalid when none or an unknown one is given.
    /// </summary>
    public enum ConnectionModeEnum
    {
        Invalid,
        Rest,
        Serial,
        SerialOverEthernet
    }

    public enum ControllerTypeEnum
    {
        Nxg,
        Sps4000,
        Ltc3200
    }
}
