using System;
using System.Net;

using Common;

using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;

namespace Communication.Common.Client
{
    /// <inheritdoc />
    public class IpEndPointConnectArguments : ConnectArguments
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="IpEndPointConnectArguments"/> class.
        /// </summary>
        /// <param name="ipEndPoint">The <see cref="IPEndPoint"/>.</param>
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
        public IpEndPointConnectArguments(IPEndPoint ipEndPoint, LoginCredentials loginCredentials, bool doIgnoreInvalidCredentials, BoilerControllerType controllerType, bool doDeleteCache,
            Language language, TimeSyncOption synchronizeTime, TimeSpan refreshInterval, Func<BoilerInformation, bool> isControllerIdLicensedCallback)
            : base(loginCredentials, doIgnoreInvalidCredentials, controllerType, doDeleteCache, language, synchronizeTime, refreshInterval, isControllerIdLicensedCallback)
        {
            IpEndPoint = ipEndPoint ?? throw new ArgumentNullException(nameof(ipEndPoint));
        }

        /// <summary>
        /// Gets the <see cref="IPEndPoint"/> of the boiler.
        /// </summary>
        public IPEndPoint IpEndPoint { get; }

        /// <inheritdoc />
        public override string ToConnectionString()
        {
            return IpEndPoint.ToString();
        }

        /// <inheritdoc />
        public override ConnectArgumentsBuilder GetInitializedBuilder()
        {
            var endpoint = new IPEndPoint(IpEndPoint.Address, IpEndPoint.Port);

            var builder = new IpEndPointConnectArgumentsBuilder(ControllerType, Language, endpoint);
            InitBuilder(builder);

            return builder;
        }

        /// <inheritdoc />
        public override object Clone()
        {
            var endpoint = new IPEndPoint(IpEndPoint.Address, IpEndPoint.Port);
            var loginCredentials = LoginCredentials?.Clone() as LoginCredentials;
            return new IpEndPointConnectArguments(endpoint, loginCredentials, DoIgnoreInvalidCredentials, ControllerType, DoDeleteCache, Language, SynchronizeTime, InitialRefreshInterval,
                IsControllerIdLicensedCallback);
        }

    }
}
