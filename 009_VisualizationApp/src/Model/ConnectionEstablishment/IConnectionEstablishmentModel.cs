/*
 * Declares the model that opens controller connections from settings, resets and closes them,
 * changes or logs out the user of an open connection, and lists the serial ports and network
 * interfaces that settings can name. It also builds connection settings from command line
 * arguments or from a saved history entry.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Client;
using Communication.Connection;
using Communication.DirectEthernet;
using Visualization.App.Model.Common.DataSources.Manager;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.History.Dao;

namespace Visualization.App.Model.ConnectionEstablishment
{
    /// <summary>
    /// Connects to controllers with the given settings and changes the user of a connection.
    /// </summary>
    internal interface IConnectionEstablishmentModel : IDisposable
    {
        /// <summary>
        /// Progress of the attempt is reported through the given handler while it runs, and the
        /// token cancels the attempt.
        /// </summary>
        Task<ConnectResult> CreateConnectionAsync(ConnectionSettings settings, EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken);

        Task<bool> ConnectionSettingsResetConnectionQuestion();

        bool IsDirectEthernetConnectionActive();

        Task ResetConnectionWithUserQuestionAsync(string connectionId);

        Task ResetConnectionWithoutUserQuestionAsync(string connectionId);

        /// <summary>
        /// Changing and logging out both return a ChangeUserResult, whose state tells either
        /// success or the reason the change failed.
        /// </summary>
        Task<ChangeUserResult> ChangeUserAsync(IBoilerConnection connection, LoginCredentials credentials, CancellationToken cancellation);

        Task<ChangeUserResult> LogoutUserAsync(IBoilerConnection connection, CancellationToken cancellation = default);

        IEnumerable<SerialPort> GetAllComPorts();

        IList<DirectEthernetInterface> GetAllNetworkInterfaces();

        IReadOnlyList<ConnectionSettings> CreateConnectSettingsFromCommandLineArguments(CommandLineArguments arguments);

        ConnectionSettings GetConnectionSettingsFromEntry(ConnectionEntry entry);

        CloseResult CloseConnectionAsync(string sourceId);
    }
}
