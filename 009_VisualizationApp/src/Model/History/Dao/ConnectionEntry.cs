/*
 * Holds one saved connection as a LiteDB document: BsonField fixes each stored field name, and
 * BsonId makes Id the document key. Each constructor fills the fields for one kind of connection:
 * serial port, IP address, hostname, or direct Ethernet with netmask and interface. ToString picks
 * display text from ConnectionType and, for direct IP, from DirectEthernetType.
 */
using System;
using System.Net;
using Common;
using Communication.Common.Api.Requests;
using Communication.Connection;
using Communication.DirectEthernet;
using LiteDB;

namespace Visualization.App.Model.History.Dao
{
    internal class ConnectionEntry
    {
        /// <summary>
        /// Parameterless constructor for creating an instance before filling its properties, as a
        /// LiteDB mapper does.
        /// </summary>
        public ConnectionEntry()
        {
        }

        /// <summary>
        /// Serial variant: Address and Hostname stay null and Port stays 0.
        /// </summary>
        public ConnectionEntry(BoilerControllerType boilerControllerType, ConnectionType connectionType,
            Credentials loginCredentials, string serialPort)
        {
            BoilerControllerType = boilerControllerType;
            ConnectionType = connectionType;
            Credentials = loginCredentials;
            SerialPort = serialPort;
        }

        public ConnectionEntry(BoilerControllerType boilerControllerType, ConnectionType connectionType,
            Credentials loginCredentials, IPAddress address, ushort port)
        {
            BoilerControllerType = boilerControllerType;
            ConnectionType = connectionType;
            Credentials = loginCredentials;
            Address = address;
            Port = port;
        }

        /// <summary>
        /// Hostname variant: Address stays null, so IpGuiString prints the hostname.
        /// </summary>
        public ConnectionEntry(BoilerControllerType boilerControllerType, ConnectionType connectionType,
            Credentials loginCredentials, string hostname, ushort port)
        {
            BoilerControllerType = boilerControllerType;
            ConnectionType = connectionType;
            Credentials = loginCredentials;
            Hostname = hostname;
            Port = port;
        }

        public ConnectionEntry(BoilerControllerType boilerControllerType, ConnectionType connectionType,
            Credentials loginCredentials, IPAddress address, ushort port, DirectEthernetType directEthernetType,
            DirectEthernetNetmask directEthernetNetmask, DirectEthernetInterface directEthernetInterface)
        {
            BoilerControllerType = boilerControllerType;
            ConnectionType = connectionType;
            Credentials = loginCredentials;
            DirectEthernetType = directEthernetType;
            Address = address;
            Port = port;
            DirectEthernetNetmask = directEthernetNetmask;
            DirectEthernetInterface = directEthernetInterface;
        }

        /// <summary>
        /// Changed through ConnectionEntriesModel.SetConnectionName, which sets IsCustomDeviceName
        /// at the same time.
        /// </summary>
        [BsonField("DeviceName")]
        public string DeviceName { get; set; } = "";

        public override string ToString() => ConnectionType switch
        {
            ConnectionType.IpOverNetwork => IpGuiString(),
            ConnectionType.IpDirect => DirectEthernetType switch
            {
                DirectEthernetType.IpPortSettings => $"{IpGuiString()}/{(byte)DirectEthernetNetmask}",
                DirectEthernetType.Dhcp => $"{IpGuiString()} via DHCP",
                _ => throw new ArgumentOutOfRangeException(nameof(DirectEthernetType), DirectEthernetType,
                    "IPDirect GUI output contains unknown directEthernet option")
            },
            ConnectionType.LegacyOverEthernet => IpGuiString(),
            ConnectionType.Legacy => SerialPort,
            _ => "Unknown connection type"
        };

        /// <summary>
        /// A non-null Address takes precedence, and Hostname is used only when Address is null.
        /// </summary>
        private string IpGuiString() => Address != null
            ? $"{Address}:{Port}"
            : $"{Hostname}:{Port}";

        /// <summary>
        /// The value stored in ConnectionEntriesModel's lookup table and passed to GetEntryById.
        /// </summary>
        [BsonId] public long Id { get; set; }

        [BsonField("BoilerControllerType")] public BoilerControllerType BoilerControllerType { get; set; }

        [BsonField("ConnectionType")] public ConnectionType ConnectionType { get; set; }

        /// <summary>
        /// May be null. Trimming skips entries with a null key when it checks whether a removed key
        /// is still in use.
        /// </summary>
        [BsonField("CacheKey")] public CacheKey? CacheKey { get; set; }

        [BsonField("IsCustomDeviceName")] public bool IsCustomDeviceName { get; set; } = false;

        [BsonField("SerialPort")] public string? SerialPort { get; set; }

        [BsonField("Address")] public IPAddress? Address { get; set; }

        [BsonField("Hostname")] public string? Hostname { get; set; }

        [BsonField("Port")] public ushort Port { get; set; }

        [BsonField("DirectEthernetType")] public DirectEthernetType DirectEthernetType { get; set; }

        [BsonField("DirectEthernetNetmask")] public DirectEthernetNetmask DirectEthernetNetmask { get; set; }

        [BsonField("DirectEthernetInterface")] public DirectEthernetInterface DirectEthernetInterface { get; set; }

        /// <summary>
        /// Favorite and autostart entries are excluded from the 30-entry history trimming.
        /// </summary>
        [BsonField("IsFavorite")] public bool IsFavorite { get; set; } = false;

        [BsonField("IsAutostart")] public bool IsAutostart { get; set; } = false;

        /// <summary>
        /// History trimming sorts by this value and removes the oldest entries first.
        /// </summary>
        [BsonField("LastUsed")] public DateTime LastUsed { get; set; }

        [BsonField("Credentials")] public Credentials Credentials { get; set; }

        [BsonField("Permission")] public Permission Permission { get; set; }
    }
}
