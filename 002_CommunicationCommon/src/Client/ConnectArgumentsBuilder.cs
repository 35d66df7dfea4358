using System;

using Common;

using Communication.Common.Api;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;

namespace Communication.Common.Client
{
    /// <summary>
    /// Builder-Class for <see cref="ConnectArguments"/>
    /// </summary>
    public abstract class ConnectArgumentsBuilder
    {

        /// <summary>
        /// The login credentials.
        /// </summary>
        protected LoginCredentials Credentials;

        /// <summary>
        /// The controller type.
        /// </summary>
        protected readonly BoilerControllerType ControllerType;

        /// <summary>
        /// The language.
        /// </summary>
        protected readonly Language Language;

        /// <summary>
        /// Defines if the cache should be deleted when connected to the boiler.
        /// </summary>
        protected bool DoDeleteCache;

        /// <summary>
        /// Defines if the time of the boiler controller and the host PC should be synchronized.
        /// </summary>
        protected ConnectArguments.TimeSyncOption SynchronizeTime;

        /// <summary>
        /// The initial-refresh-interval which the data service uses to refresh the boiler data in general, the problem-list and the trend-list.
        /// </summary>
        protected TimeSpan InitialRefreshInterval;

        /// <summary>
        /// Defines if the connect-process should fail when invalid credentials are given.
        /// </summary>
        protected bool DoIgnoreInvalidCredentials;

        /// <summary>
        /// Callback to check if the connected boiler is allowed to connect.
        /// </summary>
        protected Func<BoilerInformation, bool> CheckIfControllerIsAllowed;

        /// <summary>
        /// Builds the connect-arguments instance.
        /// </summary>
        /// <returns>The <see cref="ConnectArguments"/> instance.</returns>
        public abstract ConnectArguments Build();

        /// <summary>Initializes a new instance of the <see cref="ConnectArgumentsBuilder" /> class.</summary>
        protected ConnectArgumentsBuilder(BoilerControllerType controllerType, Language language)
        {
            ControllerType = controllerType;
            Language = language;

            if (language == Language.Default)
            {
                throw new ArgumentOutOfRangeException(nameof(language), "A language has to be specified. Default is not allowed!");
            }

            // Set default initialization values
            DoDeleteCache = false;
            SynchronizeTime = ConnectArguments.TimeSyncOption.JustValidate;
            InitialRefreshInterval = TimeSpan.FromSeconds(5);
        }

        /// <summary>
        /// Sets the login credentials
        /// </summary>
        /// <param name="credentials">The login credentials.</param>
        public ConnectArgumentsBuilder SetLoginCredentials(LoginCredentials credentials)
        {
            Credentials = credentials;
            return this;
        }

        /// <summary>
        /// Sets if the cache should be deleted when connected to the boiler.
        /// </summary>
        /// <param name="doDeleteCache">Defines if the cache should be deleted.</param>
        public ConnectArgumentsBuilder SetDoDeleteCache(bool doDeleteCache)
        {
            DoDeleteCache = doDeleteCache;
            return this;
        }

        /// <summary>
        /// Sets if the time of the boiler controller and the host PC should be synchronized and the view option how the synchronization should be performed
        /// </summary>
        /// <param name="synchronizeTime">The type of how the synchronization should be performed></param>
        public ConnectArgumentsBuilder SetSynchronizeTime(ConnectArguments.TimeSyncOption synchronizeTime)
        {
            SynchronizeTime = synchronizeTime;
            return this;
        }

        /// <summary>
        /// Sets the initial-refresh-interval which the data service uses to refresh the boiler data in general, the problem-list and the trend-list.
        /// </summary>
        /// <param name="interval">The refreshing interval </param>
        public ConnectArgumentsBuilder SetInitialDataServiceInterval(TimeSpan interval)
        {
            InitialRefreshInterval = interval;
            return this;
        }

        /// <summary>
        /// Defines if the connect-process should be continued after a invalid-credentials authentication error.
        /// </summary>
        /// <param name="doIgnoreInvalidCredentials">If set to <c>true</c> invalid credentials will be ignored.</param>
        public ConnectArgumentsBuilder SetDoIgnoreInvalidCredentials(bool doIgnoreInvalidCredentials)
        {
            DoIgnoreInvalidCredentials = doIgnoreInvalidCredentials;
            return this;
        }

        /// <summary>
        /// Sets the callback to check if the connected boiler is allowed to connect.
        /// </summary>
        /// <param name="checkIfControllerIsAllowed">The callback which decides if the connect-process should be continued for the connected controller.</param>
        public ConnectArgumentsBuilder SetValidControllerSerialsCallback(Func<BoilerInformation, bool> checkIfControllerIsAllowed)
        {
            CheckIfControllerIsAllowed = checkIfControllerIsAllowed;
            return this;
        }

    }
}
