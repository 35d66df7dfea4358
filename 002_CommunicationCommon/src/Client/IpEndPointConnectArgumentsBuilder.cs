using System;
using System.Net;

using Common;

using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;

namespace Communication.Common.Client
{

    /// <inheritdoc />
    /// <summary>
    /// Builder-Class for <see cref="T:Communication.Common.Client.IpEndPointConnectArguments" />.
    /// </summary>
    public sealed class IpEndPointConnectArgumentsBuilder : ConnectArgumentsBuilder
    {

        /// <summary>
        /// The endpoint.
        /// </summary>
        private readonly IPEndPoint _EndPoint;

        /// <summary>Initializes a new instance of the <see cref="IpEndPointConnectArgumentsBuilder" /> class.</summary>
        /// <param name="controllerType">Defines the controller type.</param>
        /// <param name="language">The language.</param>
        /// <param name="endpoint">The endpoint.</param>
        public IpEndPointConnectArgumentsBuilder(BoilerControllerType controllerType, Language language, IPEndPoint endpoint)
            : base(controllerType, language)
        {
            _EndPoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        }

        /// <summary>
        /// Builds the connect-arguments instance.
        /// </summary>
        /// <returns>The <see cref="T:Communication.Common.Client.IpEndPointConnectArguments" /> instance.</returns>
        public override ConnectArguments Build()
        {
            return new IpEndPointConnectArguments(_EndPoint, Credentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime,
                InitialRefreshInterval, CheckIfControllerIsAllowed);
        }

    }
}
