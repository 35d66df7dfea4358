/*
 * Holds the port and URL suffix settings. Neither has a default, so an unset port stays 0 and the
 * suffix stays null.
 */
namespace Plugin.OPC.Server.Configuration
{
  /// <summary>
  /// For building up the complete server address.
  /// </summary>
  public class OpcServerAddressSettings
  {
    public int ServerPort { get; set; }
    public string UrlSuffix { get; set; }

    public OpcServerAddressSettings()
    {
    }
  }
}
