using System;

using Common;

using Communication.Common.Api;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;

namespace Communication.Common.Client
{
    /// <inheritdoc />
    public class HostnameEndPointConnectArguments : ConnectArguments
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="HostnameEndPointConnectArguments"/> class.
        /// </summary>
        /// <param name="hostname">The boiler hostname.</param>
        /// <param name="port">The port of the boiler.</param>
        /// <param name="loginCredentials">The login credentials.</param>
        /// <param name="doIgnoreInvalidCredentials">
        ///     Defines if the connect-process should be continued after a invalid-credentials authentication error.
        /// </param>
        /// <param name="controllerType">Defines the controller type.</param>
        /// <param name="doDeleteCache">Defines if the cache should be deleted or not.</param>
        /// <param name="synchronizeTime">
        ///     Defines if and how much the time between the PC and boiler controller differ should be corrected.
        /// </param>
        /// <param name="refreshInterval">
        ///     Defines the problem, boiler and program data refreshing intervals time.
        /// </param>
        public HostnameEndPointConnectArguments(string hostname, ushort port,
            LoginCredentials loginCredentials, bool doIgnoreInvalidCredentials, BoilerControllerType controllerType, bool doDeleteCache, Language language,
            TimeSyncOption synchronizeTime, TimeSpan refreshInterval, Func<BoilerInformation, bool> isControllerIdLicensedCallback)
            : base(loginCredentials, doIgnoreInvalidCredentials, controllerType, doDeleteCache, language, synchronizeTime, refreshInterval, isControllerIdLicensedCallback)
        {
            Hostname = hostname ?? throw new ArgumentNullException(nameof(hostname));
            Port = port;
        }

        /// <summary>
        /// Gets the hostname of the boiler.
        /// </summary>
        public string Hostname { get; }

        /// <summary>
        /// Gets the port of the boiler.
        /// </summary>
        public ushort Port { get; }

        /// <inheritdoc />
        public override string ToConnectionString()
        {
            return $"{Hostname}:{Port}";
        }

        /// <inheritdoc />
        public override ConnectArgumentsBuilder GetInitializedBuilder()
        {
            var builder = new HostnameEndPointConnectArgumentsBuilder(ControllerType, Language, Hostname, Port);
            InitBuilder(builder);

            return builder;
        }

        /// <inheritdoc />
        public override object Clone()
        {
            var loginCredentials = LoginCredentials?.Clone() as LoginCredentials;
            return new HostnameEndPointConnectArguments(Hostname, Port, loginCredentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime, InitialRefreshInterval,
                IsControllerIdLicensedCallback);
        }

    }
}
