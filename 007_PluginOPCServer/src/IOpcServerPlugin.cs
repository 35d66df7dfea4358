/*
 * The contract of the OPC server plugin as seen by its host. It covers the connected-client count
 * and its change event, the static mapping error state, node path lookup per connection, and
 * asynchronous application of a mapping to one connection by id.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using Plugin.OPC.Server.Configuration;
using Communication.Connection;
using Communication.Plugin;

namespace Plugin.OPC.Server
{
  public interface IOpcServerPlugin : IDataExchangePlugin
  {
    /// <summary>
    /// The number of fixed value slots each connection gets.
    /// </summary>
    public const int STATIC_RESERVED_VALUES_PER_CONNECTION = 30;

    event EventHandler<ConnectedClientsChangedEventArgs> OnConnectedClientsChanged;

    event Action<bool> OnHasStaticConfigurationErrorsChanged;

    long ConnectedClients { get; }

    bool HasStaticNodeConfigurationError { get; }

    bool TryGetConnectionNodePath(IBoilerConnection connection, bool doAddStaticNodesPath, out string path);

    Task<bool> ApplyMappingConfigurationAsync(string connectionId, StaticNodesConfiguration configuration);

    IReadOnlyList<string> GetStaticConfigurationErrorConnectionIds();
  }
}
