using System;

using Common;

using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;

namespace Communication.Common.Client
{

    /// <inheritdoc />
    /// <summary>
    /// Builder-Class for <see cref="T:Communication.Common.Client.SerialConnectArguments" />.
    /// </summary>
    public sealed class SerialConnectArgumentsBuilder : ConnectArgumentsBuilder
    {

        /// <summary>
        /// The port.
        /// </summary>
        private readonly string _Port;

        /// <summary>Initializes a new instance of the <see cref="SerialConnectArgumentsBuilder" /> class.</summary>
        /// <param name="controllerType">Defines the controller type.</param>
        /// <param name="language">The language.</param>
        /// <param name="port">The COM-port.</param>
        public SerialConnectArgumentsBuilder(BoilerControllerType controllerType, Language language, string port)
            : base(controllerType, language)
        {
            _Port = port ?? throw new ArgumentNullException(nameof(port));
        }

        /// <summary>
        /// Builds the connect-arguments instance.
        /// </summary>
        /// <returns>The <see cref="T:Communication.Common.Client.SerialConnectArguments" /> instance.</returns>
        public override ConnectArguments Build()
        {
            return new SerialConnectArguments(_Port, Credentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime, InitialRefreshInterval,
                CheckIfControllerIsAllowed);
        }

    }
}
