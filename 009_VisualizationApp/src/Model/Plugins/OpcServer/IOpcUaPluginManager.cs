/*
 * Contract for running the OPC UA server plugin. Initialize takes an error handler and
 * ShutdownAsync stops the plugin. Events report running state, client count and static node
 * configuration errors. Per connection, settings are applied, saved or loaded back, and server
 * URLs are built from address settings or from a connection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Communication.Connection;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.Model.Plugins.OpcServer.Config;
using CDE.MVVM.Command;
using Plugin.OPC.Server;
using Plugin.OPC.Server.Configuration;

namespace Visualization.App.Model.Plugins.OpcServer
{
    internal interface IOpcUaPluginManager
    {
        /// <summary>
        /// Path suffix used in server URLs.
        /// </summary>
        public const string SERVER_URL_SUFFIX = "visu";

        bool IsRunning { get; }
        long ConnectedClients { get; }
        bool HasStaticNodeConfigurationError { get; }

        event Action<bool> OnIsRunningChanged;
        event EventHandler<ConnectedClientsChangedEventArgs> OnConnectedClientsChanged;
        event Action<bool> OnHasStaticConfigurationErrorsChanged;

        void Initialize(IErrorHandler errorHandler);

        Task ShutdownAsync();

        /// <summary>
        /// settings defaults to null, so callers may request the URL without passing address
        /// settings.
        /// </summary>
        string GetServerUrl(OpcServerAddressSettings settings = null);
        string GetServerUrl(IBoilerConnection connection, bool doIncludeStaticValuesPath = false);

        Task<bool> ApplyServerSettingsAsync(IBoilerConnection connection, ExtendedOpcServerSettings settings);
        Task<ExportResult> SaveServerSettingsAsync(IBoilerConnection connection, ExtendedOpcServerSettings settings);
        Task<ExtendedOpcServerSettings> LoadSavedServerSettingsAsync(IBoilerConnection connection);

        IReadOnlyList<string> GetStaticConfigurationErrorConnectionIds();
    }
}
