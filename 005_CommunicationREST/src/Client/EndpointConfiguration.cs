/*
 * Builds connection URLs from connect arguments: an HTTPS REST base URL that uses the port stored
 * in the arguments, and a ws or wss URL whose port the caller passes in separately. Both public
 * methods reject null arguments. Both share one helper, and that helper accepts only IP-endpoint
 * or hostname arguments.
 */
using Communication.Common.Client;
using Logging;

namespace Communication.REST.Client;

internal static class EndpointConfiguration
{
   /// <summary>
   /// API base path.
   /// </summary>
   private const string API_BASE_PATH = "/api/v1";

   public static string GetApiEndpoint(ConnectArguments arguments)
   {
      if (arguments is null)
      {
         throw new System.ArgumentNullException(paramName: nameof(arguments));
      }

      string? ipOrHostname = GetIpOrHostname(arguments, doIncludePort: true);

      return $"https://{ipOrHostname}{API_BASE_PATH}";
   }

   public static string GetWebsocketEndpoint(ConnectArguments arguments, int port, bool doUseSecureWebSocket)
   {
      if (arguments is null)
      {
         throw new System.ArgumentNullException(paramName: nameof(arguments));
      }

      string schema = doUseSecureWebSocket ? "wss://" : "ws://";
      string? ipOrHostname = GetIpOrHostname(arguments, doIncludePort: false);

      return $"{schema}{ipOrHostname}:{port.ToString()}";
   }

   private static string GetIpOrHostname(ConnectArguments arguments, bool doIncludePort)
   {
      if (arguments is IpEndPointConnectArguments ip)
      {
         // IPEndPoint.ToString puts IPv6 addresses in brackets when the port is included. The
         // address alone has no brackets, so an IPv6 address is put in brackets here.
         return doIncludePort ? ip.IpEndPoint.ToString()
            : ip.IpEndPoint.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
               ? $"[{ip.IpEndPoint.Address.ToString()}]"
               : ip.IpEndPoint.Address.ToString();
      }
      if (arguments is HostnameEndPointConnectArguments hostname)
      {
         return doIncludePort ? $"{hostname.Hostname}:{hostname.Port.ToString()}" : hostname.Hostname;
      }

      // Any other kind of ConnectArguments is logged as fatal and rejected.
      Logger.Default().Fatal($"[{nameof(EndpointConfiguration)}.{nameof(GetIpOrHostname)}] Connect arguments of type '{arguments?.GetType()}' are not supported!");
      throw new System.ArgumentOutOfRangeException(nameof(arguments));
   }

}
