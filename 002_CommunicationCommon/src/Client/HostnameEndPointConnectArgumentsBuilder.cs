using System;

using Common;

using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;

namespace Communication.Common.Client
{

    /// <inheritdoc />
    /// <summary>
    /// Builder-Class for <see cref="T:Communication.Common.Client.HostnameEndPointConnectArguments" />.
    /// </summary>
    public sealed class HostnameEndPointConnectArgumentsBuilder : ConnectArgumentsBuilder
    {

        private readonly string _Hostname;
        private readonly ushort _Port;

        /// <summary>Initializes a new instance of the <see cref="HostnameEndPointConnectArgumentsBuilder" /> class.</summary>
        /// <param name="controllerType">Defines the controller type.</param>
        /// <param name="language">The language.</param>
        /// <param name="hostname">The boiler hostname.</param>
        /// <param name="port">The port of the boiler.</param>
        public HostnameEndPointConnectArgumentsBuilder(BoilerControllerType controllerType, Language language, string hostname, ushort port)
            : base(controllerType, language)
        {
            _Hostname = hostname ?? throw new ArgumentNullException(nameof(hostname));
            _Port = port;
        }

        /// <summary>
        /// Builds the connect-arguments instance.
        /// </summary>
        /// <returns>The <see cref="T:Communication.Common.Client.HostnameEndPointConnectArguments" /> instance.</returns>
        public override ConnectArguments Build()
        {
            return new HostnameEndPointConnectArguments(_Hostname, _Port, Credentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime,
                InitialRefreshInterval, CheckIfControllerIsAllowed);
        }

    }
}
