using System;

using Common;

using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;

namespace Communication.Common.Client
{
    /// <inheritdoc />
    public class SerialConnectArguments : ConnectArguments
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialConnectArguments"/> class.
        /// </summary>
        /// <param name="portName">Name of the port.</param>
        /// <param name="loginCredentials">The login credentials.</param>
        /// <param name="doIgnoreInvalidCredentials">
        ///     Defines if the connect-process should be continued after a invalid-credentials authentication error.
        /// </param>
        /// <param name="controllerType">Defines the controller type.</param>
        /// <param name="doDeleteCache">Defines if the cache should be deleted or not.</param>
        /// <param name="synchronizeTime">Defines if and how much the time between the PC and boiler controller differ should be corrected.</param>
        /// <param name="refreshInterval">
        ///     Defines the problem, boiler and program data refreshing intervals time.
        /// </param>
        public SerialConnectArguments(string portName, LoginCredentials loginCredentials, bool doIgnoreInvalidCredentials, BoilerControllerType controllerType, bool doDeleteCache,
            Language language, TimeSyncOption synchronizeTime, TimeSpan refreshInterval, Func<BoilerInformation, bool> isControllerIdLicensedCallback)
            : base(loginCredentials, doIgnoreInvalidCredentials, controllerType, doDeleteCache, language, synchronizeTime, refreshInterval, isControllerIdLicensedCallback)
        {
            PortName = portName ?? throw new ArgumentNullException(nameof(portName));
        }

        /// <summary>
        /// Gets the name of the port.
        /// </summary>
        public string PortName { get; }

        /// <inheritdoc />
        public override string ToConnectionString()
        {
            return PortName;
        }

        /// <inheritdoc />
        public override ConnectArgumentsBuilder GetInitializedBuilder()
        {
            var builder = new SerialConnectArgumentsBuilder(ControllerType, Language, PortName);
            InitBuilder(builder);
            return builder;
        }

        /// <inheritdoc />
        public override object Clone()
        {
            var loginCredentials = LoginCredentials?.Clone() as LoginCredentials;
            return new SerialConnectArguments(PortName, loginCredentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime, InitialRefreshInterval,
                IsControllerIdLicensedCallback);
        }

    }
}
