/*
 * Groups the on/off switch, listening port and login credentials for the OPC UA server, with the
 * password held as a SecureString.
 */
using System.Security;

namespace Common.Settings
{
    public interface IOpcUaSettings
    {
        bool IsOpcUaServerEnabled { get; set; }
        int OpcUaServerPort { get; set; }
        string OpcUaServerUsername { get; set; }
        SecureString OpcUaServerPassword { get; set; }
    }
}
