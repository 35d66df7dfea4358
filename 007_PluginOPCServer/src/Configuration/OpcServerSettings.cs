/*
 * Server configuration: address parts, login credentials and session timeout bounds in
 * milliseconds. The bounds default to 10 000 minimum and 60 000 maximum.
 */
using System.Net;

namespace Plugin.OPC.Server.Configuration
{
  public class OpcServerSettings
  {
    public OpcServerAddressSettings AddressSettings { get; set; }

    public int SessionTimeoutMaxMs { get; set; } = 60_000;
    public int SessionTimeoutMinMs { get; set; } = 10_000;

    public NetworkCredential Credentials { get; set; }

    public OpcServerSettings()
    {
    }
  }
}
