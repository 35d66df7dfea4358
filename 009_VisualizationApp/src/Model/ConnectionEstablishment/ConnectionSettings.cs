/*
 * Holds every parameter for one connection attempt to a boiler controller: connection type,
 * controller type, serial port or network address, direct-Ethernet settings, credentials and
 * flags. It is built empty or from a saved ConnectionEntry plus already converted credentials.
 * Clone makes an independent copy, building new credentials, address and direct-Ethernet objects.
 * ToString gives a log-friendly dump that names only the credentials type. Dispose releases the
 * credentials object.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using Communication.Common.Api.Requests.Login;
using static Communication.Common.Client.ConnectArguments;
using Communication.DirectEthernet;
using Common;
using Logging;
using Visualization.App.Model.History.Dao;
using Visualization.App.Utils;

namespace Visualization.App.Model.ConnectionEstablishment
{
    /// <summary>
    /// Holds all information for connecting to a boiler controller.
    /// </summary>
    internal class ConnectionSettings : IDisposable, ICloneable
    {
        /// <summary>
        /// Starts as an empty instance and has a private setter, so Clone can call Clone on it
        /// without a null check.
        /// </summary>
        public DirectEthernetSettings DirectEthernetSettings { get; private set; } = new DirectEthernetSettings();

        /// <summary>
        /// Not taken from ConnectionEntry, and not set by Clone, so copies start at NoSync.
        /// </summary>
        public TimeSyncOption TimeSyncOption { get; set; } = TimeSyncOption.NoSync;

        #region Constructors

        public ConnectionSettings()
        {
            // Empty
        }

        /// <summary>
        /// Credentials are assigned before the null check, so a null entry still yields settings
        /// with those credentials. All other values then keep their defaults, and OriginalEntry
        /// stays null.
        /// </summary>
        public ConnectionSettings(ConnectionEntry entry, LoginCredentials convertedCredentials)
        {
            LoginCredentials = convertedCredentials;

            if (null == entry)
            {
                return;
            }
            OriginalEntry = entry;

            ConnectMode = entry.ConnectionType;
            BoilerControllerType = entry.BoilerControllerType;

            // Serial
            SelectedSerialPort = entry.SerialPort;
            // Network
            if (null != entry.Address)
            {
                // Builds a separate IPAddress from the entry's bytes, so these settings do not
                // hold the entry's address object.
                DeviceIpAddress = new IPAddress(entry.Address.GetAddressBytes());
            }
            Hostname = entry.Hostname;
            NetworkPort = entry.Port;
            // Credentials
            DoSaveCredentials = null != convertedCredentials;

            DirectEthernetSettings = new DirectEthernetSettings
            {
                DirectEthernetInterface = entry.DirectEthernetInterface,
                DirectEthernetNetmask   = entry.DirectEthernetNetmask,
                DirectEthernetType      = entry.DirectEthernetType
            };
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The saved entry these settings came from, or null for new settings; ToString uses its Id
        /// to decide whether the entry counts as new.
        /// </summary>
        public ConnectionEntry OriginalEntry { get; }

        #region Connection properties

        /// <summary>
        /// The type of connection to use to connect to the boiler controller.
        /// </summary>
        public ConnectionType ConnectMode { get; set; }

        /// <summary>
        /// The type of boiler controller to connect to.
        /// </summary>
        public BoilerControllerType BoilerControllerType { get; set; }

        #region Serial = 0

        /// <summary>
        /// The selected COM port to use to connect to the device. Only used in serial scenarios.
        /// </summary>
        public string SelectedSerialPort { get; set; }

        #endregion Serial = 0

        #region Network = 1

        /// <summary>
        /// The IPv4 address of the boiler controller. Only used in network scenarios.
        /// </summary>
        public IPAddress DeviceIpAddress { get; set; }

        /// <summary>
        /// The host/domain name of the boiler controller.
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// Network port of the boiler controller server.
        /// </summary>
        public ushort NetworkPort { get; set; }

        #endregion Network = 1

        #endregion Connection properties

        #region Credentials properties

        /// <summary>
        /// Whether the user's credentials should be saved to the history.
        /// </summary>
        public bool DoSaveCredentials { get; set; }

        #endregion Credentials properties

        #endregion Properties

        #region Flags

        /// <summary>
        /// Invalid credentials like Guest users are still used for connecting, but the login credentials will be null.
        /// </summary>
        public bool DoIgnoreInvalidCredentials { get; set; }

        /// <summary>
        /// Whether it should be tried to connect to a further connection.
        /// </summary>
        public bool DoAddFurtherConnection { get; set; }

        /// <summary>
        /// Only stored and carried over by Clone and ToString in the code shown.
        /// </summary>
        public bool DoContinueOnError { get; set; }

        #endregion Flags

        public LoginCredentials LoginCredentials { get; set; }

        #region Methods

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            var entry = OriginalEntry;
            // Id 0 is treated like a missing entry. For example, Id 7 prints "IsNewEntry=False
            // (7)", while a null entry prints "IsNewEntry=True".
            bool isNew = null == entry || entry.Id == 0;
            builder.Append("IsNewEntry=").Append(isNew);
            if (isNew)
            {
                builder.AppendLine();
            }
            else
            {
                builder.Append(" (").Append(entry.Id).AppendLine(")");
            }
            builder.Append(nameof(ConnectMode)).Append('=').AppendLine(ConnectMode.ToString());
            builder.Append(nameof(DirectEthernetSettings)).Append('=').AppendLine(DirectEthernetSettings?.ToString());
            builder.Append(nameof(BoilerControllerType)).Append('=').AppendLine(BoilerControllerType.ToString());
            builder.Append(nameof(SelectedSerialPort)).Append('=').AppendLine(SelectedSerialPort);
            builder.Append(nameof(DeviceIpAddress)).Append('=').AppendLine(DeviceIpAddress?.ToString());
            builder.Append(nameof(Hostname)).Append('=').AppendLine(Hostname);
            builder.Append(nameof(NetworkPort)).Append('=').AppendLine(NetworkPort.ToString(CultureInfo.InvariantCulture));
            builder.Append(nameof(DoSaveCredentials)).Append('=').AppendLine(DoSaveCredentials.ToString());
            builder.Append(nameof(DoIgnoreInvalidCredentials)).Append('=').AppendLine(DoIgnoreInvalidCredentials.ToString());
            builder.Append(nameof(DoAddFurtherConnection)).Append('=').AppendLine(DoAddFurtherConnection.ToString());
            // Only the credentials' type name is written, so user codes, passwords and license
            // contents never reach the log text.
            builder.Append(nameof(LoginCredentials)).Append('=').AppendLine(LoginCredentials?.GetType().Name);
            builder.Append(nameof(DoContinueOnError)).Append('=').AppendLine(DoContinueOnError.ToString());

            return builder.ToString();
        }

        /// <summary>
        /// Exceptions while disposing the credentials are logged as warnings and swallowed, so
        /// Dispose does not throw. The DirectEthernetSettings are not touched.
        /// </summary>
        public void Dispose()
        {
            try
            {
                (LoginCredentials as IDisposable)?.Dispose();
                LoginCredentials = null;
            }
            catch (Exception e)
            {
                Logger.Default().Warn("Exception during disposal.", e);
            }
        }

        public object Clone()
        {
            LoginCredentials convertCredential = null;
            // The conditional yields LoginCredentials either way. Cases are tested top to bottom,
            // so a ProgramLicenseFileCredentials instance gets a fresh parameterless instance
            // before the LicenseFileCredentials case is reached. Null or any unlisted type leaves
            // convertCredential null, so the copy has no credentials.
            switch (null == LoginCredentials ? (LoginCredentials) null : LoginCredentials)
            {
                case UserCodeCredentials x:
                    convertCredential = new UserCodeCredentials(x.UserCode);
                    break;
                case UserAndPasswordCredentials x:
                    convertCredential = new UserAndPasswordCredentials(x.User, x.Password.Copy());
                    break;
                case ProgramLicenseFileCredentials _:
                    convertCredential = new ProgramLicenseFileCredentials();
                    break;
                case LicenseFileCredentials x:
                    convertCredential = new LicenseFileCredentials(((LicenseCredentialsBase) x).LicenseFileContent.Copy(), x.LicenseFilePath);
                    break;
            }

            // The constructor first fills values from OriginalEntry, then the initializer
            // overwrites them with this instance's current values. This includes
            // DoSaveCredentials, which the constructor would otherwise derive from
            // convertCredential.
            ConnectionSettings copy = new ConnectionSettings(OriginalEntry, convertCredential)
            {
                ConnectMode               = ConnectMode,
                BoilerControllerType      = BoilerControllerType,
                SelectedSerialPort        = SelectedSerialPort,
                Hostname                  = Hostname,
                NetworkPort               = NetworkPort,
                DoSaveCredentials         = DoSaveCredentials,
                DoIgnoreInvalidCredentials= DoIgnoreInvalidCredentials,
                DoAddFurtherConnection    = DoAddFurtherConnection,
                DirectEthernetSettings    = (DirectEthernetSettings) DirectEthernetSettings.Clone(),
                DoContinueOnError         = DoContinueOnError
            };
            // DeviceIpAddress is not in the initializer. When it is null here, the copy keeps
            // whatever address the constructor took from OriginalEntry.
            if (null != DeviceIpAddress)
            {
                copy.DeviceIpAddress = new IPAddress(DeviceIpAddress.GetAddressBytes());
            }

            return copy;
        }

        #endregion Methods

    }

    /// <summary>
    /// The direct-Ethernet part of ConnectionSettings: interface, netmask and type.
    /// </summary>
    internal class DirectEthernetSettings : ICloneable
    {
        public DirectEthernetInterface DirectEthernetInterface { get; set; }

        public DirectEthernetNetmask DirectEthernetNetmask { get; set; }

        public DirectEthernetType DirectEthernetType { get; set; }

        #region Methods

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("{ Type=").Append(DirectEthernetType.ToString());
            builder.Append(", Netmask=").Append(DirectEthernetNetmask.ToString());
            builder.Append(", Interface=");
            var cInterface = DirectEthernetInterface;
            if (null != cInterface)
            {
                builder.Append(cInterface.Name);
                builder.Append(" (");
                // Prints the hash code of the physical address rather than the address itself, or
                // 0 when there is none.
                builder.Append(cInterface.PhysicalAddress?.GetHashCode() ?? 0);
                builder.Append(")");
            }
            builder.Append(" }");

            return builder.ToString();
        }

        /// <summary>
        /// The two enum-typed values are copied, but the same DirectEthernetInterface object is
        /// shared with the copy.
        /// </summary>
        public object Clone()
        {
            return new DirectEthernetSettings
            {
                DirectEthernetType = DirectEthernetType,
                DirectEthernetNetmask = DirectEthernetNetmask,
                DirectEthernetInterface = DirectEthernetInterface
            };
        }

        #endregion Methods
    }
}
