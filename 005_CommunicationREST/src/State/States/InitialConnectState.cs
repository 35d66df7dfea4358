/*
 * Runs the client's first connection as one state of a connection state machine. OnEnterAsync
 * calls ConnectAsync, which works through a fixed chain of steps: endpoint, API client, device ID,
 * pairing if needed, client and user authentication, target verification, time sync, UI structure,
 * language file and finally the WebSocket. Each step returns a ConnectResultCode, and the chain
 * stops at the first one that is not Success. The steps share their results through Context:
 * device ID, caches, boiler data, credentials and reconnect arguments. ProgressListener must be
 * set before the state is entered so that it receives the stage reports.
 */
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.RestApi.Shared;
using Communication.REST.WebSocket;
using log4net;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Communication.REST.State.States
{
    internal class InitialConnectState : AbstractConnectState
    {
        /// <summary>
        /// Checked between steps, so a cancelled run ends with the Cancelled result code rather
        /// than with an exception.
        /// </summary>
        private readonly CancellationToken _CancellationToken;
        private readonly ConnectArguments _ConnectArguments;

        public InitialConnectState(ConnectArguments connectArguments, Context context, CancellationToken cancellationToken) : base(context)
        {
            _ConnectArguments = connectArguments ?? throw new ArgumentNullException(nameof(connectArguments));
            _CancellationToken = cancellationToken;
        }

        /// <summary>
        /// Read once, when OnEnterAsync starts; null is allowed, because every step checks it
        /// before invoking it.
        /// </summary>
        public EventHandler<ConnectProgressEventArgs> ProgressListener { get; set; }
        /// <summary>
        /// Keeps its default value until OnEnterAsync assigns it, so it is only meaningful after
        /// entry has completed.
        /// </summary>
        public ConnectResultCode ResultCode { get; private set; }
        public override State State { get => State.InitialConnect; }

        public override async Task OnEnterAsync()
        {
            await base.OnEnterAsync().ConfigureAwait(false);

            // Returns before the try block is entered, so on this path the finally block does not
            // run and CloseRequested is not posted.
            if (_CancellationToken.IsCancellationRequested)
            {
                ResultCode = ConnectResultCode.Cancelled;
                return;
            }

            try
            {
                var shouldRetry = false;
                var isRetry = false;
                do
                {
                    // isRetry takes the previous pass's shouldRetry, so it is false on the first
                    // pass and true on the second; resetting shouldRetry makes any normal result
                    // end the loop, which allows at most two attempts.
                    isRetry = shouldRetry;
                    shouldRetry = false;
                    try
                    {
                        ResultCode = await ConnectAsync(_ConnectArguments, ProgressListener, _CancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Org.BouncyCastle.Security.InvalidKeyException e)
                    {
                        Logger.Fatal("[InitialConnectState.OnEnterAsync] Invalid API key.", e);
                        // A second invalid-key failure is rethrown, and the outer catch turns it
                        // into UnknownError.
                        if (isRetry)
                            throw;

                        // The second pass can pair again because ConnectAsync deletes the stored
                        // pairing info before it rethrows a key error from client authentication.
                        Logger.Info($"[InitialConnectState.OnEnterAsync] Retry with a new pairing run.");
                        shouldRetry = true;
                    }
                } while (shouldRetry);
            }
            catch (Exception e)
            {
                // Catches every exception, including a rethrown key error, and reports it only as
                // UnknownError.
                Logger.Fatal("[InitialConnectState.OnEnterAsync] An exception was thrown.", e);
                ResultCode = ConnectResultCode.UnknownError;
            }
            finally
            {
                // Every result other than Success, Cancelled from inside ConnectAsync included,
                // asks the context to close the connection.
                if (ResultCode != ConnectResultCode.Success)
                    Context.PostEvent(Event.CloseRequested);
            }
        }

        private async
            Task<ConnectResultCode> ConnectAsync(ConnectArguments arguments, EventHandler<ConnectProgressEventArgs> progressEventHandler,
                CancellationToken cancellationToken)
        {
            // The local handler captures this flag, so a certificate error raised during client
            // authentication can be told apart from other authentication failures.
            var wasCertificateInvalid = false;
            void CertificateInvalidHandler(object sender, EventArgs e) { wasCertificateInvalid = true; }

            // The endpoint is resolved before any network call; if it is null or empty, the method
            // returns UnknownError at once.
            var targetEndpoint = Client.EndpointConfiguration.GetApiEndpoint(arguments);
            if (string.IsNullOrEmpty(targetEndpoint))
            {
                Logger.Fatal("[InitialConnectState.ConnectAsync] Failed to define target endpoint.");
                return ConnectResultCode.UnknownError;
            }

            Logger.Info($"[InitialConnectState.ConnectAsync] Target: {targetEndpoint}");

            var connectResult = await ConnectInitializeApiClientAsync(arguments, progressEventHandler, cancellationToken)
                .ConfigureAwait(false);
            if (connectResult != ConnectResultCode.Success)
            {
                Logger.Warn($"[InitialConnectState.ConnectAsync] API initialization failed: {connectResult}");
                return connectResult;
            }

            // Must run before the pairing check, because that check and all later steps read
            // Context.DeviceId.
            connectResult = ConnectGetDeviceId(progressEventHandler, cancellationToken);
            if (connectResult != ConnectResultCode.Success)
            {
                Logger.Warn($"[InitialConnectState.ConnectAsync] Fetching device ID failed: {connectResult}");
                return connectResult;
            }

            // Pairing happens only when no valid pairing data is stored for this device ID;
            // otherwise the stored data is reused.
            if (!HasValidPairingInformation(Context.DeviceId))
            {
                Logger.Info($"[InitialConnectState.ConnectAsync] Device '{Context.DeviceId}' requires pairing.");
                connectResult = PairDevice(progressEventHandler, cancellationToken);
                if (connectResult != ConnectResultCode.Success)
                {
                    Logger.Warn($"[InitialConnectState.ConnectAsync] Pairing failed: {connectResult}");
                    return connectResult;
                }
            }

            try
            {
                // The handler is subscribed only around client authentication and removed in
                // finally, so it never outlives this call, even when an exception is thrown.
                Context.RemoteCertificateValidator.OnCertificateError += CertificateInvalidHandler;
                connectResult = ConnectAuthenticateClient(Context.DeviceId, progressEventHandler, cancellationToken);
            }
            catch (Org.BouncyCastle.Security.InvalidKeyException e)
            {
                Logger.Error("[InitialConnectState.ConnectAsync] Invalid API key.", e);
                // Deleting the pairing info makes the next pass of OnEnterAsync's loop run pairing
                // again. The throw sits inside the using block so that the DAO is disposed while
                // the exception propagates.
                using (var dao = Context.GetPairingInfoDao(false))
                {
                    dao.DeletePairingInfo(Context.DeviceId);
                    throw;
                }
            }
            finally
            {
                Context.RemoteCertificateValidator.OnCertificateError -= CertificateInvalidHandler;
            }

            if (connectResult != ConnectResultCode.Success)
            {
                // A certificate error seen during authentication takes precedence over whatever
                // result code the authentication step returned.
                if (wasCertificateInvalid)
                    connectResult = ConnectResultCode.InvalidServerCertificate;

                Logger.Warn($"[InitialConnectState.ConnectAsync] Client authentication failed: {connectResult}");
                return connectResult;
            }

            connectResult = ConnectAuthenticateUser(arguments, progressEventHandler, cancellationToken,
                out var loginCredentials);
            // Disposes the credentials when the method exits, if they implement IDisposable; a
            // null or non-disposable value is skipped. Because disposal waits until the end of the
            // method, SaveUserCredentials below still receives usable credentials.
            using var _ = loginCredentials as IDisposable;

            if (connectResult != ConnectResultCode.Success)
            {
                Logger.Warn($"[InitialConnectState.ConnectAsync] User authentication failed: {connectResult}");
                return connectResult;
            }

            Context.SaveUserCredentials(loginCredentials);

            connectResult = ConnectVerifyAllowedTarget(arguments, progressEventHandler, cancellationToken);
            if (connectResult != ConnectResultCode.Success)
            {
                Logger.Warn($"[InitialConnectState.ConnectAsync] Verification of allowed target ID failed: {connectResult}");
                return connectResult;
            }

            connectResult = ConnectSynchronizeTime(arguments, progressEventHandler, cancellationToken);
            if (connectResult != ConnectResultCode.Success)
            {
                Logger.Warn($"[InitialConnectState.ConnectAsync] Time synchronization failed: {connectResult}");
                return connectResult;
            }

            connectResult = ConnectLoadUiStructure(progressEventHandler, cancellationToken, out var structure);
            if (connectResult != ConnectResultCode.Success)
            {
                // Clears the initial values cache on failure, so values from an earlier run are
                // not left behind.
                Context.Cache.UpdateInitialValuesCache(null);

                Logger.Warn($"[InitialConnectState.ConnectAsync] Fetching components failed: {connectResult}");
                return connectResult;
            }

            Context.Cache.UpdateInitialValuesCache(structure.InitialValues);

            // A missing facility ID is reported as an outdated device protocol, not as a generic
            // error.
            if (string.IsNullOrWhiteSpace(structure.FacilityId))
            {
                Logger.Error($"[InitialConnectState.ConnectAsync] Facility ID was null or empty!");
                return ConnectResultCode.VersionIncompatibleDeviceProtocolOutdated;
            }

            // NumberStyles.Integer accepts surrounding whitespace and a leading sign: " -42 "
            // parses to -42, while "12a" fails and yields UnknownError.
            if (!long.TryParse(structure.FacilityId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedFacilityId))
            {
                Logger.Error($"[InitialConnectState.ConnectAsync] Facility ID '{structure.FacilityId}' could not be parsed as long!");
                return ConnectResultCode.UnknownError;
            }

            // Replaces the BoilerInformation object stored during target verification with a new
            // one that sets only ManufacturerId.
            Context.BoilerInformation = new BoilerInformation
            {
                ManufacturerId = parsedFacilityId
            };

            connectResult = ConnectLoadLanguageFile(arguments, progressEventHandler, cancellationToken);
            if (connectResult != ConnectResultCode.Success)
            {
                Logger.Warn($"[InitialConnectState.ConnectAsync] Fetching language file failed: {connectResult}");
                return connectResult;
            }

            progressEventHandler?.Invoke(this, new ConnectProgressEventArgs(ConnectStage.Connecting));

            var webSocketWrapper = Context.WebSocket;
            var endpointInfo = Context.WebSocketEndpointInfo;
            // The WebSocket URL is built from the connect arguments plus the port and secure flag
            // held in Context.WebSocketEndpointInfo.
            var webSocketEndpoint = Client.EndpointConfiguration.GetWebsocketEndpoint(arguments, endpointInfo.Port, endpointInfo.IsSecureWebSocket);
            var ok = webSocketWrapper.Connect(new Uri(webSocketEndpoint, UriKind.Absolute), WebSocketWrapper.WEBSOCKET_CONNECT_TIMEOUT_MS_DEFAULT);
            // A failed WebSocket connect within the default timeout is reported as NotReachable.
            if (!ok)
                return ConnectResultCode.NotReachable;

            // Cancellation is checked once more after the socket connects; in that case the
            // reconnect arguments are not saved.
            if (cancellationToken.IsCancellationRequested)
                return ConnectResultCode.Cancelled;

            // Reached only when every step has succeeded, so only a fully successful connect
            // leaves reconnect arguments behind.
            SaveReconnectArguments(arguments);
            return ConnectResultCode.Success;
        }

        /// <summary>
        /// Loads the version info and then the customer info, converts the first failed response
        /// through ConvertResponseCodeToConnectResult, and finally asks the optional license
        /// callback whether the reported boiler is allowed.
        /// </summary>
        private ConnectResultCode ConnectVerifyAllowedTarget(ConnectArguments arguments, EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return ConnectResultCode.Cancelled;

            if (progressEventHandler != null)
            {
                progressEventHandler.Invoke(this, new ConnectProgressEventArgs(ConnectStage.LoadInitialData));
            }

            var restApiImpl = Context.RestApiImpl as IRestApi;
            var versionsResponse =
                restApiImpl.ProcessRequest(new GetVersionsRequest(cancellationToken));
            if (!versionsResponse.WasSuccessful)
            {
                Logger.Warn("[InitialConnectState.ConnectVerifyAllowedTarget] Failed to load version information.");
                return ConvertResponseCodeToConnectResult(versionsResponse.StatusCode, false);
            }

            // Checked between the two requests, so a cancellation does not wait for the second
            // round trip.
            if (cancellationToken.IsCancellationRequested)
                return ConnectResultCode.Cancelled;

            var customerInfoResponse =
                restApiImpl.ProcessRequest(new GetCustomerInfoRequest(cancellationToken));
            if (!customerInfoResponse.WasSuccessful)
            {
                Logger.Warn($"[InitialConnectState.ConnectVerifyAllowedTarget] Failed to load customer information.");
                return ConvertResponseCodeToConnectResult(customerInfoResponse.StatusCode, false);
            }

            // Context is written only after both requests have succeeded, so a partial failure
            // leaves the earlier values in place.
            Context.BoilerSoftwareVersion = versionsResponse.BoilerSoftwareVersion;
            Context.BoilerInformation = customerInfoResponse.BoilerInformation;

            // A null callback means no license check is made and any target is accepted.
            if (arguments.IsControllerIdLicensedCallback != null && !arguments.IsControllerIdLicensedCallback(customerInfoResponse.BoilerInformation))
            {
                return ConnectResultCode.NoLicense;
            }

            return ConnectResultCode.Success;
        }

        private ConnectResultCode ConnectLoadLanguageFile(ConnectArguments arguments,
            EventHandler<ConnectProgressEventArgs> progressEventHandler, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return ConnectResultCode.Cancelled;

            if (progressEventHandler != null)
            {
                progressEventHandler.Invoke(this,
                    new ConnectProgressEventArgs(ConnectStage.LoadValues));
            }

            // Clears the cached language file before the request, so a failed fetch leaves no
            // language file from an earlier run.
            Context.Cache.UpdateLanguageFileCache(null);
            var response = Context.RestApiImpl.ProcessRequest(new GetLanguageFileRequest(arguments.Language, cancellationToken));
            return !response.WasSuccessful
                ? ConvertResponseCodeToConnectResult(response.StatusCode, false)
                : ConnectResultCode.Success;
        }

        /// <summary>
        /// Copies the connect arguments through a builder so that reconnects work without the
        /// original login. Credentials are dropped here because they are stored separately through
        /// SaveUserCredentials.
        /// </summary>
        private void SaveReconnectArguments(ConnectArguments arguments)
        {
            var builder = arguments.GetInitializedBuilder();
            builder.SetLoginCredentials(null);
            // Reconnects tolerate invalid credentials, and the controller serials callback is
            // cleared, so the reconnect arguments hold no reference to it.
            builder.SetDoIgnoreInvalidCredentials(true);
            builder.SetValidControllerSerialsCallback(null);
            Context.ReconnectArgumentsBase = builder.Build();
        }
    }
}
