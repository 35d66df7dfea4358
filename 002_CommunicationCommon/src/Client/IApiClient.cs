using Communication.Common.Api;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Connection.Proxy;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Common;

using System;
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;

namespace Communication.Common.Client
{
    /// <summary>
    /// Client for one controller connection, extending the plain boiler API with events, connection
    /// state and user permissions.
    /// </summary>
    public interface IApiClient : IBoilerApi
    {
        event EventHandler<NewErrorLogEventArgs> OnNewErrorLog;

        event EventHandler<ForcingEnabledChangedEventArgs> OnForcingEnabledChanged;

        event EventHandler<ConnectionStatusChangedEventArgs> OnConnectionStatusChanged;

        event EventHandler<ConfigurationChangedEventArgs> OnConfigurationChanged;

        /// <summary>
        /// Passing null for the progress handler is allowed and is the default.
        /// </summary>
        Task<ConnectResultCode> ConnectAsync(ConnectArguments arguments, CancellationToken cancellationToken, EventHandler<ConnectProgressEventArgs> progressEventHandler = null);

        Task CloseAsync();

        /// <summary>
        /// The interval is only the starting value; the service exposes it as settable.
        /// </summary>
        IValueDataService CreateDataService(TimeSpan initialInterval, string connectionId);

        /// <summary>
        /// The version of the software in the controller.
        /// </summary>
        Data.Version BoilerSoftwareVersion { get; }

        /// <summary>
        /// General information about the controller.
        /// </summary>
        BoilerInformation BoilerInformation { get; }

        /// <summary>
        /// Data of the user who is logged in with this client.
        /// </summary>
        User CurrentUser { get; }

        /// <summary>
        /// Indicates which values the current user is allowed to read/write.
        /// </summary>
        Permission CurrentPermission { get; }

        /// <summary>
        /// Returns the value (<see cref="IValueDescriptor"/>) of the boiler plant status.
        /// </summary>
        IValueDescriptor BoilerPlantStatusValue { get; }

        /// <summary>
        /// Returns the value (<see cref="IValueDescriptor"/>) of the boiler status.
        /// </summary>
        IValueDescriptor BoilerStatusValue { get; }

        /// <summary>
        /// Holds either a value descriptor or a plain string for the plant name.
        /// </summary>
        Variant<IValueDescriptor, string> BoilerPlantName { get; }

        /// <summary>
        /// Returns the type of the connected controller.
        /// </summary>
        BoilerControllerType ConnectedControllerType { get; }

        /// <summary>
        /// Gets the current connection status.
        /// </summary>
        ConnectionStatus ConnectionStatus { get; }

        bool IsForcingEnabled { get; }

        BoilerTypeInfo BoilerType { get; }

        /// <summary>
        /// The time difference between the client and the controller.
        /// </summary>
        TimeSpan TimeDifference { get; }

        /// <summary>
        /// Determines the visibility for a given value info.
        /// A value can be invisible, because the user has no read permission for this value, or because the value visibility is configured to be invisible.
        /// </summary>
        /// <param name="valueDescriptor">Value node</param>
        /// <param name="filterPermission">Optional filter. If a value is set, only the specified permission is checked.</param>
        /// <returns>True, if the value is visible and may be read.</returns>
        bool IsValueVisible(IValueDescriptor valueDescriptor, Permission? filterPermission = null);

        /// <summary>
        /// Internal member, so implementations outside this assembly cannot supply it.
        /// </summary>
        internal void SetProxy(IConnectionProxy connectionProxy);
    }
}
