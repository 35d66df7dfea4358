/*
 * Enumerates connection kinds and direct Ethernet address modes; ResetToDhcpClient alone has no
 * Description attribute.
 */
using System.ComponentModel;

namespace Visualization.App.Model.History.Dao
{
    public enum ConnectionType
    {
        IpOverNetwork,
        IpDirect,
        LegacyOverEthernet,
        Legacy
    }

    public enum DirectEthernetType
    {
        [Description("DHCP")]
        Dhcp,

        [Description("IP")]
        IpPortSettings,

        ResetToDhcpClient
    }
}
