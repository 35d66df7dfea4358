/*
 * Tracks boiler connections by id string. Opening a connection returns a result code together with
 * the connected instance. Looking up an id may return null, and closing by id reports a bool. The
 * manager itself is released asynchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Client;
using Communication.Connection;

namespace Communication.Manager
{
    public interface IBoilerConnectionsManager : System.IAsyncDisposable
    {
        IReadOnlyDictionary<string, IBoilerConnection> AvailableConnections { get; }

        /// <summary>
        /// ConnectedInstance is nullable, so callers should check Result and the instance before
        /// use. The progress handler is optional and defaults to null.
        /// </summary>
        Task<(ConnectResultCode Result, IBoilerConnection? ConnectedInstance)> OpenConnectionAsync(
            ConnectArguments arguments,
            ILanguageFileHandler languageFileHandler,
            CancellationToken cancellationToken,
            System.EventHandler<ConnectProgressEventArgs>? progressEventHandler = null
        );

        IBoilerConnection? GetConnection(string connectionId);

        Task<bool> CloseConnectionAsync(string connectionId, bool doBlockingConnectionDisposal);
    }
}
