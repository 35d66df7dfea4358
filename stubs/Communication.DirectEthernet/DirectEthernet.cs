/*
 * Stand-in for the maker's direct-Ethernet library, which reconfigures a network adapter of this
 * computer (static address or a DHCP server for a controller cabled straight to the PC). Changing
 * the machine's network settings is not done by this stand-in: AddressChanger reports every
 * request and answers that the change is not available, so the app's own error path runs.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Communication.DirectEthernet
{
    /// <summary>
    /// A network adapter of this computer.
    /// </summary>
    public class DirectEthernetInterface
    {
        public PhysicalAddress PhysicalAddress { get; set; }

        public string Name { get; set; }

        public OperationalStatus OperationalStatus { get; set; }
    }

    /// <summary>
    /// The prefix length (CIDR) of the direct link's network.
    /// </summary>
    public enum DirectEthernetNetmask
    {
        Cidr8 = 8,
        Cidr16 = 16,
        Cidr24 = 24,
        Cidr25 = 25,
        Cidr26 = 26,
        Cidr27 = 27,
        Cidr28 = 28,
        Cidr29 = 29,
        Cidr30 = 30
    }

    /// <summary>
    /// The address to give an adapter; without an address the adapter goes back to being a DHCP
    /// client.
    /// </summary>
    public class IpSettings
    {
        public DirectEthernetInterface DirectEthernetInterface { get; set; }

        public DirectEthernetNetmask Mask { get; set; }

        public IPAddress IpAddress { get; set; }

        public IPAddress TargetIpAddress { get; set; }

        public bool StartDhcpd { get; set; }
    }

    public static class AddressChanger
    {
        public const int CODE_NOT_AVAILABLE = 1;

        public static (bool successful, int code, string reason) SetNewAddress(IpSettings settings, Func<string, object> onInfo, Func<string, Exception, object> onError)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            onInfo?.Invoke($"Requested address {settings.IpAddress?.ToString() ?? "(DHCP client)"}/{(byte)settings.Mask} on {settings.DirectEthernetInterface?.Name}, DHCP server: {settings.StartDhcpd}");
            const string reason = "Changing network adapters is not available in this build.";
            onError?.Invoke(reason, null);
            return (false, CODE_NOT_AVAILABLE, reason);
        }
    }
}
