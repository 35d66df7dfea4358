/*
 * Implements version 0.0.9 of the boiler REST API by turning each typed request into calls on
 * three generated clients. A system client handles versions, device ID and clock; a clients client
 * handles pairing and session login and logout; a model client carries serialized model API
 * messages. Every ProcessRequest overload hands a lambda to ExecuteRequest, and a null reply from
 * a client call is reported as a timeout throughout. The three clients are created lazily and
 * share one converted configuration, which UpdateConfigurationInternal replaces and pushes to the
 * clients that already exist. The current user, the forcing flag and the stored software version
 * are read and written on the shared Context, and a user change or disabling forcing triggers a
 * reset of forced values.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Common.Util;
using static Communication.Common.Api.IBoilerApi;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Forcing;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Lang;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Api.Requests.System;
using Communication.Common.Api.Requests.Values;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data;
using Communication.REST.ModelApi.Protocol;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.RestApi.Shared;
using Communication.REST.RestApi.Shared.Requests;
using Communication.REST.RestApi.v0_0_9.Generated.Api;
using Communication.REST.RestApi.v0_0_9.Generated.Client;
using Communication.REST.RestApi.v0_0_9.Generated.Model;
using Communication.REST.State;
using Version = Communication.Common.Data.Version;
using LoginResponse = Communication.Common.Api.Requests.Login.LoginResponse;

// ReSharper disable AccessToDisposedClosure

namespace Communication.REST.RestApi.v0_0_9
{
    /// <summary>
    /// Each override blocks on the generated async clients with GetAwaiter().GetResult(). That call
    /// rethrows the original exception rather than an AggregateException, so a failed call surfaces
    /// as the ApiException itself, which is the type TryHandleApiException tests for.
    /// </summary>
    internal sealed class RestApiImpl : AbstractRestApi
    {
        /// <summary>
        /// System.Version is spelled out because the file's using alias maps plain Version to the
        /// common data type used in GetVersionsResponse.
        /// </summary>
        public override System.Version Version { get; } =
            new System.Version(VERSION_MAJOR, VERSION_MINOR, VERSION_BUILD);

        public RestApiImpl(Context context) : base(context)
        {
            // The factories read _RestApiConfiguration when a client is first used, not when the
            // constructor runs. A client created after UpdateConfigurationInternal therefore
            // starts with the current configuration, while clients created earlier are updated by
            // that method instead.
            _SystemRestApi   = new Lazy<ISystemApi>(() => new SystemApi(_RestApiConfiguration));
            _ClientRestApi   = new Lazy<IClientsApi>(() => new ClientsApi(_RestApiConfiguration));
            _ModelRestApi    = new Lazy<IModelApiApi>(() => new ModelApiApi(_RestApiConfiguration));
        }

        /// <summary>
        /// Replaces the shared configuration. The old object's certificate callback is cleared
        /// first, which detaches the validator delegate that ConvertConfiguration added to it.
        /// After that, only clients whose Lazy value already exists are given the new object; the
        /// others pick it up on first use through the constructor's factories.
        /// </summary>
        protected override void UpdateConfigurationInternal(ApiConfiguration configuration)
        {
            if (null != _RestApiConfiguration)
            {
                _RestApiConfiguration.ServerCertificateValidationCallback = null;
            }

            _RestApiConfiguration = ConvertConfiguration(configuration);

            // Reading Value here would create a client just to configure it, so IsValueCreated
            // guards each assignment.
            if (_SystemRestApi.IsValueCreated)
            {
                _SystemRestApi.Value.Configuration = _RestApiConfiguration;
            }

            if (_ClientRestApi.IsValueCreated)
            {
                _ClientRestApi.Value.Configuration = _RestApiConfiguration;
            }

            if (_ModelRestApi.IsValueCreated)
            {
                _ModelRestApi.Value.Configuration = _RestApiConfiguration;
            }
        }

        /// <summary>
        /// Answers from a fixed list: the fourteen features in the case labels return true, and
        /// every other enum value falls through to false.
        /// </summary>
        public override bool IsFeatureSupported(ApiFeature feature)
        {
            switch (feature)
            {
                case ApiFeature.PrimaryCircuitTemperatures:
                case ApiFeature.SecondaryCircuitTemperatures:
                case ApiFeature.DhwTemperatures:
                case ApiFeature.HeatStorageTankTemperatures:
                case ApiFeature.InletOutletPressure:
                case ApiFeature.InletOutletTemperature:
                case ApiFeature.VentingTemperatues:
                case ApiFeature.OutdoorTemperature:
                case ApiFeature.CurrentPower:
                case ApiFeature.DhwOperationHours:
                case ApiFeature.DhwPumpOperationHours:
                case ApiFeature.HeatingOperationHours:
                case ApiFeature.MaintenanceDue:
                case ApiFeature.UpdatesAvailable:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Converts only an ApiException into a status and a log text. Any other exception returns
        /// false with Success and a null message, so the caller has to deal with it by other means.
        /// </summary>
        protected override bool TryHandleApiException(
            Exception ex,
            out ResponseState.StatusCode errorCode,
            out string logMessage
        )
        {
            if (!(ex is ApiException apiEx))
            {
                errorCode = ResponseState.StatusCode.Success;
                logMessage = null;
                return false;
            }

            // The numeric error code is cast to HttpStatusCode. For example, 401 and 403 both
            // become Unauthorized, 504 becomes Timeout, and any unlisted code, such as 500 or 0,
            // becomes UnknownError.
            switch ((HttpStatusCode) apiEx.ErrorCode)
            {
                case HttpStatusCode.OK:
                    errorCode = ResponseState.StatusCode.Success;
                    break;
                case HttpStatusCode.BadRequest:
                    errorCode = ResponseState.StatusCode.BadRequest;
                    break;
                case HttpStatusCode.Unauthorized:
                    errorCode = ResponseState.StatusCode.Unauthorized;
                    break;
                case HttpStatusCode.Forbidden:
                    errorCode = ResponseState.StatusCode.Unauthorized;
                    break;
                case HttpStatusCode.GatewayTimeout:
                    errorCode = ResponseState.StatusCode.Timeout;
                    break;
                default:
                    errorCode = ResponseState.StatusCode.UnknownError;
                    break;
            }

            // Produces two lines, such as "API exception (HTTP code 504): <message>" followed by
            // "Error content: <content>". A null message or content is written as an empty string.
            var sb = new StringBuilder();
            sb.Append("API exception (HTTP code ");
            sb.Append(apiEx.ErrorCode);
            sb.Append("): ");
            sb.AppendLine(apiEx.Message ?? string.Empty);
            sb.Append("Error content: ");
            sb.AppendLine(apiEx.ErrorContent?.ToString() ?? string.Empty);

            logMessage = sb.ToString();

            return true;
        }

        /// <summary>
        /// Reads four version strings from the system client and parses each one with
        /// System.Version.TryParse, but each parse failure is handled differently, as the branches
        /// below show.
        /// </summary>
        public override GetSystemVersionsResponse ProcessRequest(GetSystemVersionsRequest request)
        {
            return ExecuteRequest(
                getSysVersionsRequest =>
                {
                    // Each client call in this class gets a new Guid. A null result is treated as
                    // a timeout here, as it is in every other request.
                    var modelVersion = _SystemRestApi.Value.GetVersionsAsync(
                            Guid.NewGuid(),
                            getSysVersionsRequest.CancellationToken
                        )
                        .GetAwaiter()
                        .GetResult();

                    if (null == modelVersion)
                    {
                        return new GetSystemVersionsResponse(ResponseState.StatusCode.Timeout);
                    }

                    if (!System.Version.TryParse(modelVersion.SoftwareVersion, out var swVersion))
                    {
                        Logger.Fatal(
                            $"[RestApiImpl].GetSystemVersionsRequest] Failed to parse " +
                            $"software version ('{modelVersion.SoftwareVersion}')!"
                        );
                        swVersion = new System.Version(0, 0, 0, 0);
                    }

                    // The REST API version is the only one without a fallback: a parse failure
                    // ends the request with InvalidResponse.
                    if (!System.Version.TryParse(modelVersion.RestApiVersion, out var restApiVersion))
                    {
                        Logger.Fatal(
                            $"[RestApiImpl].GetSystemVersionsRequest] Failed to parse " +
                            $"REST API version ('{modelVersion.RestApiVersion}')!"
                        );
                        return new GetSystemVersionsResponse(ResponseState.StatusCode.InvalidResponse);
                    }

                    // Unparsable protocol and data versions fall back to the latest versions that
                    // ModelApiProtocolFactory and ModelApiDtoConverterFactory report, so the
                    // response still carries all four values.
                    if (!System.Version.TryParse(modelVersion.ModelApiProtocolVersion, out var modelApiProtocolVersion))
                    {
                        Logger.Fatal(
                            $"[RestApiImpl].GetSystemVersionsRequest] Failed to parse " +
                            $"model API protocol version ('{modelVersion.ModelApiProtocolVersion}')!"
                        );
                        modelApiProtocolVersion = ModelApiProtocolFactory.LatestApiVersion;
                    }

                    if (!System.Version.TryParse(modelVersion.ModelApiDataVersion, out var modelApiDataVersion))
                    {
                        Logger.Fatal(
                            $"[RestApiImpl].GetSystemVersionsRequest] Failed to parse " +
                            $"model API data version ('{modelVersion.ModelApiDataVersion}')!"
                        );
                        modelApiDataVersion = ModelApiDtoConverterFactory.LatestDataVersion;
                    }

                    return new GetSystemVersionsResponse(
                        swVersion,
                        restApiVersion,
                        modelApiProtocolVersion,
                        modelApiDataVersion
                    );
                },
                request
            );
        }
        
        /// <summary>
        /// Returns the device ID even when it is null or blank. That case is only logged as a
        /// warning, so callers must check the value themselves.
        /// </summary>
        public override GetDeviceIdResponse ProcessRequest(GetDeviceIdRequest request)
        {
            return ExecuteRequest(
                getDeviceIdRequest =>
                {
                    // A null DTO becomes Timeout; a non-null DTO is always turned into a
                    // successful response.
                    var deviceIdDto = _SystemRestApi.Value.GetDeviceIdAsync(
                            Guid.NewGuid(),
                            getDeviceIdRequest.CancellationToken
                        )
                        .GetAwaiter()
                        .GetResult();

                    if (null == deviceIdDto)
                    {
                        return new GetDeviceIdResponse(ResponseState.StatusCode.Timeout);
                    }

                    var deviceId = deviceIdDto._DeviceId;

                    if (string.IsNullOrWhiteSpace(deviceId))
                    {
                        Logger.Warn($"[{nameof(RestApiImpl)}.{nameof(GetDeviceIdRequest)}] Received a device ID which is null or empty.");
                    }

                    return new GetDeviceIdResponse(deviceId);
                },
                request
            );
        }

        /// <summary>
        /// Pairs in two round trips on the clients client. A start call yields an API key and a
        /// pairing code, and then a pair call sent with that key yields the server certificate. A
        /// blank key, code or certificate gives InvalidResponse, and a certificate that cannot be
        /// parsed gives UnknownError.
        /// </summary>
        public override PairDeviceResponse ProcessRequest(PairDeviceRequest request)
        {
            return ExecuteRequest(
                pairRequest =>
                {
                    // The value sent to start pairing is obtained by decrypting the
                    // AUTHENTICATOR_ID constant through AesOperation.
                    var decryptedString = AesOperation.DecryptString(AUTHENTICATOR_ID, "");
                    var preparePairingRequest = _ClientRestApi.Value.PostStartPairingAsync(
                            decryptedString,
                            Guid.NewGuid(),
                            pairRequest.CancellationToken
                        )
                        .GetAwaiter()
                        .GetResult();

                    if (null == preparePairingRequest)
                    {
                        return new PairDeviceResponse(ResponseState.StatusCode.Timeout);
                    }

                    // Both values are needed for the second step: the key authenticates the pair
                    // call and the code is its payload. The key is checked first.
                    var apiKey         = preparePairingRequest.XApiKey;
                    var pairingCode = preparePairingRequest.PairingCode;

                    if (string.IsNullOrWhiteSpace(apiKey))
                    {
                        Logger.Fatal($"[{nameof(RestApiImpl)}.{nameof(PairDeviceRequest)}] Received API key was null or empty.");
                        return new PairDeviceResponse(ResponseState.StatusCode.InvalidResponse);
                    }

                    if (string.IsNullOrWhiteSpace(pairingCode))
                    {
                        Logger.Fatal($"[{nameof(RestApiImpl)}.{nameof(PairDeviceRequest)}] Code was null or empty. This is not supported at the moment.");
                        return new PairDeviceResponse(ResponseState.StatusCode.InvalidResponse);
                    }

                    // The new key goes into a clone, so ApiConfiguration and the shared
                    // _RestApiConfiguration stay unchanged. The clone passes through
                    // ConvertConfiguration, which adds the x-api-key entry and the certificate
                    // validator.
                    var newConfiguration = ApiConfiguration.Clone();
                    newConfiguration.ApiKey = apiKey;
                    var newRestApiConfiguration = ConvertConfiguration(newConfiguration);

                    // This must happen before PostPairAsync so that the pair call carries the key
                    // from the start call. Only the clients client is switched, and it keeps this
                    // configuration until the next UpdateConfigurationInternal; the system and
                    // model clients are not touched.
                    _ClientRestApi.Value.Configuration = newRestApiConfiguration;
                    var pairMessage = _ClientRestApi.Value.PostPairAsync(
                            pairingCode,
                            Guid.NewGuid(),
                            pairRequest.CancellationToken
                        )
                        .GetAwaiter()
                        .GetResult();

                    if (null == pairMessage)
                    {
                        Logger.Fatal($"[{nameof(RestApiImpl)}.{nameof(PairDeviceRequest)}] Timeout at actual pairing.");
                        return new PairDeviceResponse(ResponseState.StatusCode.Timeout);
                    }

                    // A non-null pair reply with a blank certificate is treated as a malformed
                    // answer rather than as a timeout.
                    var certAsString = pairMessage.ServerCertificate;

                    if (string.IsNullOrWhiteSpace(certAsString))
                    {
                        Logger.Fatal($"[{nameof(RestApiImpl)}.{nameof(PairDeviceRequest)}] Received empty server certificate.");
                        return new PairDeviceResponse(ResponseState.StatusCode.InvalidResponse);
                    }

                    // The certificate string is converted to UTF-8 bytes and passed to the
                    // X509Certificate2 constructor. Any exception it throws is logged and mapped
                    // to UnknownError, not InvalidResponse.
                    X509Certificate2 serverCertificate;
                    try
                    {
                        serverCertificate = new X509Certificate2(Encoding.UTF8.GetBytes(certAsString));
                    }
                    catch (Exception ex)
                    {
                        Logger.Fatal($"[{nameof(RestApiImpl)}.{nameof(PairDeviceRequest)}] Failed to interpret server certificate.", ex);
                        return new PairDeviceResponse(ResponseState.StatusCode.UnknownError);
                    }

                    // On success the caller receives the API key together with the parsed
                    // certificate; neither is stored in the shared configuration here.
                    return new PairDeviceResponse(apiKey, serverCertificate);
                },
                request
            );
        }

        /// <summary>
        /// Opens a REST client session. The reply must carry both a bearer token and a websocket
        /// URL, and a blank value in either gives InvalidResponse. The token is checked first.
        /// </summary>
        public override RestClientLoginResponse ProcessRequest(RestClientLoginRequest request)
        {
            return ExecuteRequest(
                clientLoginRequest =>
                {
                    var loginResponse = _ClientRestApi.Value.PostLoginAsync(
                            Guid.NewGuid(),
                            clientLoginRequest.CancellationToken
                        )
                        .GetAwaiter()
                        .GetResult();

                    if (null == loginResponse)
                    {
                        return new RestClientLoginResponse(ResponseState.StatusCode.Timeout);
                    }

                    if (string.IsNullOrWhiteSpace(loginResponse.BearerToken))
                    {
                        Logger.Fatal(
                            $"[RestApiImpl].RestClientLoginRequest] Received an empty token!"
                        );
                        return new RestClientLoginResponse(ResponseState.StatusCode.InvalidResponse);
                    }

                    if (string.IsNullOrWhiteSpace(loginResponse.WebsocketUrl))
                    {
                        Logger.Fatal(
                            $"[RestApiImpl].RestClientLoginRequest] Received an empty websocket URL!"
                        );
                        return new RestClientLoginResponse(ResponseState.StatusCode.InvalidResponse);
                    }

                    return new RestClientLoginResponse(
                        loginResponse.WebsocketUrl,
                        loginResponse.BearerToken
                    );
                },
                request
            );
        }

        /// <summary>
        /// Any non-null reply counts as a successful logout; its content is not inspected.
        /// </summary>
        public override RestClientLogoutResponse ProcessRequest(RestClientLogoutRequest request)
        {
            return ExecuteRequest(
                clientLogoutRequest =>
                {
                    var logoutResponse =
                        _ClientRestApi.Value.PostLogoutAsync(
                                Guid.NewGuid(),
                                clientLogoutRequest.CancellationToken
                            )
                            .GetAwaiter()
                            .GetResult();

                    if (null == logoutResponse)
                    {
                        return new RestClientLogoutResponse(ResponseState.StatusCode.Timeout);
                    }

                    return new RestClientLogoutResponse(ResponseState.StatusCode.Success);
                },
                request
            );
        }
        
        /// <summary>
        /// Fetches the UI structure through the model client. Only a TemplateParserException thrown
        /// while deserializing or interpreting is caught, and it becomes InvalidResponse; any other
        /// exception leaves the lambda.
        /// </summary>
        public override GetUiStructureResponse ProcessRequest(GetUiStructureRequest request)
        {
            return ExecuteRequest(
                getUiStructureRequest =>
                {
                    // EnsureModelApi already logs a missing protocol, so this branch, like its
                    // copies in the other model requests, only turns that case into UnknownError.
                    if (!EnsureModelApi(out var modelApiProtocol, nameof(getUiStructureRequest)))
                    {
                        return new GetUiStructureResponse(ResponseState.StatusCode.UnknownError);
                    }

                    var msg = modelApiProtocol.MessageBuilder.BuildGetUiStructureMessage();
                    // The ?. on the awaited result means that a null ModelApiMessage and a null
                    // Message inside it both end up in the timeout branch below.
                    var responseMsg = _ModelRestApi.Value.PostMessageAsync(
                            new ModelApiMessage(modelApiProtocol.SerializeMessage(msg)),
                            Guid.NewGuid(),
                            getUiStructureRequest.CancellationToken
                        )
                        .GetAwaiter().GetResult()?.Message;

                    if (null == responseMsg)
                    {
                        return new GetUiStructureResponse(ResponseState.StatusCode.Timeout);
                    }

                    // Declared outside the try so that the interpreter's out value stays in scope
                    // for the checks that follow it.
                    UiStructure uiStructure; 
                    try
                    {
                        var structMsg = modelApiProtocol.DeserializeMessage(responseMsg);
                        // A non-success result is translated through
                        // ConvertResultToResponseStatus, so NotReady reaches the caller as
                        // ServiceUnavailable.
                        var result    = modelApiProtocol.MessageInterpreter.GetUiStructure(structMsg, out uiStructure);
                        if (result.ResultCode != ResultCode.Success)
                        {
                            Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetUiStructureRequest)}] Received an error: " +
                                         $"{result}");
                            return new GetUiStructureResponse(ConvertResultToResponseStatus(result));
                        }
                    }
                    catch (TemplateParserException ex)
                    {
                        Logger.Fatal($"[{nameof(RestApiImpl)}.{nameof(GetUiStructureRequest)}] Parsing the UI structure failed!", ex);
                        return new GetUiStructureResponse(ResponseState.StatusCode.InvalidResponse);
                    }

                    // Missing initial values are accepted with a warning, while a blank facility
                    // ID rejects the whole structure.
                    if (uiStructure.InitialValues == null || uiStructure.InitialValues.Count == 0)
                    {
                        Logger.Warn($"[{nameof(RestApiImpl)}.{nameof(GetUiStructureRequest)}] No initial values received.");
                    }

                    if (string.IsNullOrWhiteSpace(uiStructure.FacilityId))
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetUiStructureRequest)}] Facility ID was null or empty!");
                        return new GetUiStructureResponse(ResponseState.StatusCode.InvalidResponse);
                    }

                    return new GetUiStructureResponse(uiStructure);
                }, 
                request
            );
        }

        /// <summary>
        /// Handles a user login over the model API. Only License credentials, and
        /// ChangePermissionAlreadyLoggedIn while a user is logged in, are sent to the server. On
        /// success the context user is replaced, and forcing may be switched off.
        /// </summary>
        public override LoginResponse ProcessRequest(LoginRequest request)
        {
            return ExecuteRequest(
                loginRequest =>
                {
                    if (!EnsureModelApi(out var modelApiProtocol, nameof(LoginRequest)))
                    {
                        return new LoginResponse(ResponseState.StatusCode.UnknownError);
                    }

                    // Read before the message is sent, so a permission change is built on the user
                    // who was current when the request started.
                    User currentUser = Context.CurrentUser;
                    // The case guards are checked in order. ChangePermissionAlreadyLoggedIn with a
                    // user, and License, break out and continue. The same change type without a
                    // user fails. UserAndPassword, UserCode and any other type are rejected
                    // without contacting the server.
                    switch (request.Credentials.Type)
                    {
                        case LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn
                            when null != currentUser:
                        case LoginCredentials.CredentialsType.License:
                            break;
                        case LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn when null == currentUser:
                            Logger.Error($"[{nameof(RestApiImpl)}.{nameof(LoginRequest)}] " +
                                         $"Cannot use credentials of type {request.Credentials.Type} if no user is logged in yet.");
                            return new LoginResponse(LoginFailureReason.UnknownError);
                        case LoginCredentials.CredentialsType.UserAndPassword:
                        case LoginCredentials.CredentialsType.UserCode:
                        default:
                            Logger.Error($"[{nameof(RestApiImpl)}.{nameof(LoginRequest)}] " +
                                         $"Unsupported credentials of type: {request.Credentials.Type}");
                            return new LoginResponse(LoginFailureReason.UnknownError);
                    }

                    // The credentials object itself goes into the change-user message; logout uses
                    // the same builder with null.
                    var msg = modelApiProtocol.MessageBuilder.BuildChangeUserMessage(request.Credentials);
                    var responseMsg = _ModelRestApi.Value.PostMessageAsync(
                            new ModelApiMessage(modelApiProtocol.SerializeMessage(msg)),
                            Guid.NewGuid(),
                            loginRequest.CancellationToken
                        )
                        .GetAwaiter().GetResult()?.Message;

                    if (null == responseMsg)
                    {
                        return new LoginResponse(ResponseState.StatusCode.Timeout);
                    }

                    var changeUserMsg = modelApiProtocol.DeserializeMessage(responseMsg);
                    // GetChangedUser returns both a user and a failure reason. A specific reason
                    // is passed on to the caller as a LoginResponse, while UnknownError is
                    // reported as InvalidResponse instead.
                    var result        = modelApiProtocol.MessageInterpreter.GetChangedUser(changeUserMsg, out var newUser, out var failureReason);
                    if (result.ResultCode != ResultCode.Success)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(LoginRequest)}] Received an error: {result}; FailureReason: {failureReason}");
                        return failureReason != LoginFailureReason.UnknownError ? 
                            new LoginResponse(failureReason) : 
                            new LoginResponse(ResponseState.StatusCode.InvalidResponse);
                    }

                    // For a permission change, the user from the reply is replaced by a copy of
                    // the current user with the requested permission. In that path the server's
                    // reply serves only as the success check.
                    if (request.Credentials is ChangePermissionAlreadyLoggedInCredentials cpal)
                    {
                        newUser = new User(currentUser, cpal.RequestedPermission);
                        Logger.Info($"[{nameof(RestApiImpl)}.{nameof(LoginRequest)}] Changed user role to {newUser.CurrentPermission}.");
                    }

                    // Must come after newUser is final, because the forcing check reads the
                    // permission of the user stored here.
                    UpdateUserAndDeactivateForcingIfNecessary(newUser);

                    return new LoginResponse(newUser);
                },
                request
            );
        }

        /// <summary>
        /// Logs out by sending a change-user message with null credentials and storing whatever
        /// user the reply describes.
        /// </summary>
        public override LogoutResponse ProcessRequest(LogoutRequest request)
        {
            return ExecuteRequest(
                logoutRequest =>
                {
                    if (!EnsureModelApi(out var modelApiProtocol, nameof(LogoutRequest)))
                    {
                        return new LogoutResponse(ResponseState.StatusCode.UnknownError);
                    }

                    var msg = modelApiProtocol.MessageBuilder.BuildChangeUserMessage(null);
                    var responseMsg = _ModelRestApi.Value.PostMessageAsync(
                            new ModelApiMessage(modelApiProtocol.SerializeMessage(msg)),
                            Guid.NewGuid(),
                            logoutRequest.CancellationToken
                        )
                        .GetAwaiter().GetResult()?.Message;

                    if (null == responseMsg)
                    {
                        return new LogoutResponse(ResponseState.StatusCode.Timeout);
                    }

                    var changeUserMsg = modelApiProtocol.DeserializeMessage(responseMsg);
                    var dialogResult = modelApiProtocol.MessageInterpreter.GetChangedUser(
                        changeUserMsg,
                        out var newUser,
                        out _
                    );

                    // A failed result is only logged: the interpreter's user is stored anyway, and
                    // the response reports no error. If that user is null, the forcing check
                    // treats it as permission Everyone.
                    if (dialogResult.ResultCode != ResultCode.Success)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(LogoutRequest)}] Received an error: {dialogResult}");
                    }

                    UpdateUserAndDeactivateForcingIfNecessary(newUser);

                    return new LogoutResponse();
                },
                request
            );
        }

        /// <summary>
        /// Reads values by ID through the model API and passes any non-empty result to the data
        /// service before returning it.
        /// </summary>
        public override GetValuesResponse ProcessRequest(GetValuesRequest request)
        {
            return ExecuteRequest(
                getValuesRequest =>
                {
                    // A null or empty ID list returns an empty, successful response without
                    // checking the model API or sending anything.
                    if (null == request.ValueIds || request.ValueIds.Count == 0)
                    {
                        Logger.Warn($"[{nameof(RestApiImpl)}.{nameof(GetValuesRequest)}] Tried to send request without any value IDs.");
                        return new GetValuesResponse(new List<IValue>(0));
                    }

                    if (!EnsureModelApi(out var modelApiProtocol, nameof(GetValuesRequest)))
                    {
                        return new GetValuesResponse(ResponseState.StatusCode.UnknownError);
                    }

                    var msg = modelApiProtocol.MessageBuilder.BuildGetValuesMessage(getValuesRequest.ValueIds);
                    var responseMsg = _ModelRestApi.Value.PostMessageAsync(
                            new ModelApiMessage(modelApiProtocol.SerializeMessage(msg)),
                            Guid.NewGuid(),
                            getValuesRequest.CancellationToken
                        )
                        .GetAwaiter().GetResult()?.Message;

                    if (null == responseMsg)
                    {
                        return new GetValuesResponse(ResponseState.StatusCode.Timeout);
                    }

                    var valuesMsg = modelApiProtocol.DeserializeMessage(responseMsg);
                    // The interpreter turns the reply into IValue objects; its result code, not
                    // the presence of values, decides success.
                    var result = modelApiProtocol.MessageInterpreter.GetValues(valuesMsg, out var values);
                    if (result.ResultCode != ResultCode.Success)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetValuesRequest)}] Received an error: {result}");
                        return new GetValuesResponse(ConvertResultToResponseStatus(result));
                    }

                    // Only non-empty results are pushed to Context.DataService.Notify, but the
                    // response carries the list even when it is null or empty.
                    if (values != null && values.Count > 0)
                    {
                        Context.DataService.Notify(values);
                    }

                    return new GetValuesResponse(values);
                },
                request
            );
        }

        /// <summary>
        /// Writes one value. A null value is rejected with BadRequest before the model API is
        /// checked.
        /// </summary>
        public override SetValueResponse ProcessRequest(SetValueRequest request)
        {
            return ExecuteRequest(
                setValueRequest =>
                {
                    if (null == request.NewValue)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(SetValueRequest)}] Value was null.");
                        return new SetValueResponse(ResponseState.StatusCode.BadRequest);
                    }

                    if (!EnsureModelApi(out var modelApiProtocol, nameof(SetValueRequest)))
                    {
                        return new SetValueResponse(ResponseState.StatusCode.UnknownError);
                    }

                    var msg = modelApiProtocol.MessageBuilder.BuildSetValueMessage(setValueRequest.NewValue);
                    var responseMsg = _ModelRestApi.Value.PostMessageAsync(
                            new ModelApiMessage(modelApiProtocol.SerializeMessage(msg)),
                            Guid.NewGuid(),
                            setValueRequest.CancellationToken
                        )
                        .GetAwaiter().GetResult()?.Message;

                    if (null == responseMsg)
                    {
                        return new SetValueResponse(ResponseState.StatusCode.Timeout);
                    }

                    var setRes = modelApiProtocol.DeserializeMessage(responseMsg);
                    // The interpreter receives the sent message as well as the reply, so the reply
                    // is checked against the value that was asked for.
                    var result =
                        modelApiProtocol.MessageInterpreter.VerifySetValuesResponse(
                            setRes, msg);
                    if (result.ResultCode != ResultCode.Success)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetValuesRequest)}] Received an error: {result}");
                        return new SetValueResponse(ConvertResultToResponseStatus(result));
                    }

                    // On success the response returns the requested value and marks it as changed;
                    // no value is read back from the server.
                    return new SetValueResponse(setValueRequest.NewValue, true);
                },
                request
            );
        }

        /// <summary>
        /// Activating forcing requires at least Service permission, compared through the enum's
        /// ordering, while deactivating is always allowed.
        /// </summary>
        public override EnableForcingResponse ProcessRequest(EnableForcingRequest request)
        {
            return ExecuteRequest(ProcessEnableForcing, request);

            EnableForcingResponse ProcessEnableForcing(EnableForcingRequest enableForcingRequest)
            {
                if (enableForcingRequest.ActivateForcing &&
                    Context.CurrentUserPermission < Permission.Service)
                {
                    Logger.Error($"[{nameof(RestApiImpl)}.{nameof(EnableForcingRequest)}] Insufficient user permission to activate forcing.");
                    return new EnableForcingResponse(ResponseState.StatusCode.Forbidden);
                }

                // The flag is stored before the reset is sent. Because the reset's status is not
                // checked, the response reports the new state even if the reset fails.
                Context.IsForcingEnabled = enableForcingRequest.ActivateForcing;
                if (!enableForcingRequest.ActivateForcing)
                {
                    RequestResetForcedValues();
                }

                return new EnableForcingResponse(enableForcingRequest.ActivateForcing);
            }
        }

        /// <summary>
        /// Forcing a value is a SetValueRequest that is only sent while Context.IsForcingEnabled is
        /// set; otherwise the response is Forbidden.
        /// </summary>
        public override ForceValueResponse ProcessRequest(ForceValueRequest request)
        {
            return ExecuteRequest(
                forceValueRequest =>
                {
                    if (!Context.IsForcingEnabled)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(ForceValueRequest)}] Forcing was disabled.");
                        return new ForceValueResponse(ResponseState.StatusCode.Forbidden);
                    }

                    var setValueRequest = new SetValueRequest(
                        request.NewValue,
                        request.CancellationToken
                    );
                    // Calls the SetValueRequest overload directly, so that request runs through
                    // its own ExecuteRequest inside this one. Its status code, including
                    // BadRequest for a null value, is passed on unchanged.
                    var setValueResponse = ProcessRequest(setValueRequest);

                    if (setValueResponse.WasSuccessful)
                    {
                        return new ForceValueResponse(setValueResponse.Value, setValueResponse.Changed);
                    }

                    return new ForceValueResponse(setValueResponse.StatusCode);
                },
                request
            );
        }

        /// <summary>
        /// Fetches a language file in up to three attempts: first the requested language, then
        /// German, then English.
        /// </summary>
        public override GetLanguageFileResponse ProcessRequest(GetLanguageFileRequest request)
        {
            return ExecuteRequest(
                languageFileRequest =>
                {
                    if (!EnsureModelApi(out var modelApiProtocol, nameof(GetLanguageFileRequest)))
                    {
                        return new GetLanguageFileResponse(ResponseState.StatusCode.UnknownError);
                    }

                    // i selects the language: 0 is the requested one, 1 is German and 2 is
                    // English. If German is requested, it is simply fetched twice.
                    for (var i = 0; i < 3; ++i)
                    {
                        var lang = i == 1 ? Language.German :
                            i == 2 ? Language.English : // Prefer English for fallback
                            languageFileRequest.Language;

                        var msg         = modelApiProtocol.MessageBuilder.BuildGetLanguageFileMessage(lang);
                        var requestMsg  = new ModelApiMessage(modelApiProtocol.SerializeMessage(msg));

                        Logger.Debug($"[{nameof(RestApiImpl)}.{nameof(GetLanguageFileRequest)}] Requesting language file: {lang}");

                        ModelApiMessage responseMsg;
                        // Unlike in the other requests, an ApiException here is caught and logged
                        // so that the next language is tried. Other exceptions still leave the
                        // loop and the lambda.
                        try
                        {
                            responseMsg = _ModelRestApi.Value.PostMessageAsync(
                                    requestMsg,
                                    Guid.NewGuid(),
                                    request.CancellationToken
                                )
                                .GetAwaiter().GetResult();
                        }
                        catch (ApiException ex)
                        {
                            Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetLanguageFileRequest)}] API exception thrown. Code: {ex.ErrorCode}");
                            continue;
                        }

                        // A null reply ends the whole request as Timeout at once, without trying
                        // the remaining languages. Empty text, an error result or empty content
                        // move on to the next language instead. For example, if the requested
                        // language throws an ApiException, German returns no entries and English
                        // returns content, the English file is returned.
                        if (null == responseMsg)
                        {
                            return new GetLanguageFileResponse(ResponseState.StatusCode.Timeout);
                        }

                        var responseMsgStr = responseMsg.Message;
                        if (string.IsNullOrWhiteSpace(responseMsgStr))
                        {
                            Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetLanguageFileRequest)}] Response was empty.");
                            continue;
                        }

                        var dialogMsg = modelApiProtocol.DeserializeMessage(responseMsgStr);
                        var result    = modelApiProtocol.MessageInterpreter.GetLanguageFile(dialogMsg, out var content);
                        if (result.ResultCode != ResultCode.Success)
                        {
                            Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetLanguageFileRequest)}] Received an error: {result}");
                            continue;
                        }

                        if (content == null || content.Count == 0)
                        {
                            Logger.Warn($"[{nameof(RestApiImpl)}.{nameof(GetLanguageFileRequest)}] Language file is empty.");
                            continue;
                        }

                        return new GetLanguageFileResponse(content);
                    }

                    // Reached only when all three attempts ended in one of the continue branches.
                    Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetLanguageFileRequest)}] No valid language-file found.");
                    return new GetLanguageFileResponse(ResponseState.StatusCode.InvalidResponse);
                },
                request
            );
        }

        public override GetVersionsResponse ProcessRequest(GetVersionsRequest request)
        {
            return ExecuteRequest(
                getVersionRequest =>
                {
                    // REST API does not support a version request, so just use the cached version from initial GetSystemConfigurationRequest
                    var boilerSoftwareVersion = Context.BoilerSoftwareVersion;
                    // Fails with UnknownError while nothing has been stored in the context.
                    // Otherwise the stored version is paired with an empty list of further
                    // versions.
                    if (boilerSoftwareVersion == null)
                    {
                        Logger.Fatal($"[{nameof(RestApiImpl)}.{nameof(GetVersionsRequest)}] Version is not cached from initial GetSystemConfigurationRequest");
                        return new GetVersionsResponse(ResponseState.StatusCode.UnknownError);
                    }
                    
                    return new GetVersionsResponse(boilerSoftwareVersion, new List<Version>(0));
                },
                request
            );
        }

        /// <summary>
        /// Answers locally with newly constructed default customer and boiler information; no
        /// server call is made.
        /// </summary>
        public override GetCustomerInfoResponse ProcessRequest(GetCustomerInfoRequest request)
        {
            return ExecuteRequest(
                getCustomerInfoRequest =>
                {
                    return new GetCustomerInfoResponse(
                        new CustomerInformation(),
                        new BoilerInformation()
                    );
                }, request
            );
        }

        public override SetCustomerInfoResponse ProcessRequest(SetCustomerInfoRequest request)
        {
            return ExecuteRequest(
                setCustomerInfoRequest =>
                {
                    // Always NotSupported; the request content is never sent.
                    return new SetCustomerInfoResponse(ResponseState.StatusCode.NotSupported);
                }, request
            );
        }

        /// <summary>
        /// Collects the error log in pages of up to 100 entries, using inclusive index ranges,
        /// until the total count reported by the server is reached.
        /// </summary>
        public override GetErrorLogsResponse ProcessRequest(GetErrorLogsRequest request)
        {
            return ExecuteRequest(
                getErrorLogsRequest =>
                {
                    if (!EnsureModelApi(out var modelApiProtocol, nameof(GetErrorLogsRequest)))
                    {
                        return new GetErrorLogsResponse(ResponseState.StatusCode.UnknownError);
                    }

                    // The first window, 0 to 99, is always requested, because the total count is
                    // only known once a reply has arrived.
                    var firstIndex = 0;
                    var lastIndex = firstIndex + 99;
                    var errorLogEntries = new List<ErrorLogEntry>();
                    
                    bool requestMore;
                    do
                    {
                        var msg = modelApiProtocol.MessageBuilder.BuildGetErrorLogsMessage(firstIndex, lastIndex);
                        var requestMsg = new ModelApiMessage(modelApiProtocol.SerializeMessage(msg));
                        var responseMsgStr = _ModelRestApi.Value.PostMessageAsync(
                                requestMsg,
                                Guid.NewGuid(),
                                getErrorLogsRequest.CancellationToken
                            )
                            .GetAwaiter().GetResult()?.Message;

                        if (null == responseMsgStr)
                        {
                            return new GetErrorLogsResponse(ResponseState.StatusCode.Timeout);
                        }

                        // totalCount comes from the latest reply, so if the count changes between
                        // pages, the point where the loop stops changes with it.
                        var dialogMsg = modelApiProtocol.DeserializeMessage(responseMsgStr);
                        var result =
                            modelApiProtocol.MessageInterpreter.GetErrorLogs(
                                dialogMsg,
                                out var errorLogs,
                                out var totalCount
                            );

                        if (result.ResultCode != ResultCode.Success)
                        {
                            Logger.Error($"[{nameof(RestApiImpl)}.{nameof(GetErrorLogsRequest)}] Received an error: {result}");
                            return new GetErrorLogsResponse(ConvertResultToResponseStatus(result));
                        }

                        errorLogEntries.AddRange(errorLogs);
                        
                        // Moves to the next window and clamps its end to totalCount - 1. With
                        // totalCount 250, the windows are 0-99, 100-199 and 200-249; then
                        // firstIndex becomes 250 and the loop stops. With totalCount 0, lastIndex
                        // is clamped to -1 after the first page, and no second request follows.
                        firstIndex = lastIndex + 1;
                        lastIndex = firstIndex + 99;
                        lastIndex = (lastIndex > totalCount - 1) ? totalCount - 1 : lastIndex;
                        requestMore = firstIndex < totalCount && firstIndex <= lastIndex;
                    } while(requestMore);
                    
                    // Reversed in place once all pages are in, so the entry received last is
                    // returned first.
                    errorLogEntries.Reverse();
                    return new GetErrorLogsResponse(errorLogEntries);
                }, request
            );
        }

        /// <summary>
        /// Acknowledges one error by its key. On success the response carries the interpreter's
        /// acknowledged flag, which can still be false.
        /// </summary>
        public override AcknowledgeErrorResponse ProcessRequest(AcknowledgeErrorRequest request)
        {
            return ExecuteRequest(
                acknowledgeErrorRequest =>
                {
                    if (!EnsureModelApi(out var modelApiProtocol, nameof(AcknowledgeErrorRequest)))
                    {
                        return new AcknowledgeErrorResponse(ResponseState.StatusCode.UnknownError);
                    }
                    
                    var msg = modelApiProtocol.MessageBuilder.BuildAcknowledgeErrorMessage(acknowledgeErrorRequest.ErrorKey);
                    var requestMsg  = new ModelApiMessage(modelApiProtocol.SerializeMessage(msg));
                    var responseMsgStr = _ModelRestApi.Value.PostMessageAsync(
                            requestMsg,
                            Guid.NewGuid(),
                            acknowledgeErrorRequest.CancellationToken
                        )
                        .GetAwaiter().GetResult()?.Message;

                    if (null == responseMsgStr)
                    {
                        return new AcknowledgeErrorResponse(ResponseState.StatusCode.Timeout);
                    }

                    var dialogMsg = modelApiProtocol.DeserializeMessage(responseMsgStr);
                    var result = modelApiProtocol.MessageInterpreter.GetAcknowledgeErrorResult(
                        dialogMsg,
                        out var isAcknowledged
                    );

                    if (result.ResultCode != ResultCode.Success)
                    {
                        Logger.Error($"[{nameof(RestApiImpl)}.{nameof(AcknowledgeErrorRequest)}] Received an error: {result}");
                        return new AcknowledgeErrorResponse(ConvertResultToResponseStatus(result));
                    }
                    
                    Logger.Info($"[{nameof(RestApiImpl)}.{nameof(AcknowledgeErrorRequest)}] Acknowledge result: {result}");
                    return new AcknowledgeErrorResponse(isAcknowledged);
                }, request
            );
        }

        public override GetSystemDateTimeResponse ProcessRequest(GetSystemDateTimeRequest request)
        {
            return ExecuteRequest(
                getSystemTimeRequest =>
                {
                    // Returns the DateTime from the system client's DTO as it arrives; no time
                    // zone conversion is applied on this path.
                    var getTimeDto = _SystemRestApi.Value.GetDateTimeAsync(
                            Guid.NewGuid(),
                            getSystemTimeRequest.CancellationToken
                        )
                        .GetAwaiter().GetResult();

                    if (null == getTimeDto)
                    {
                        return new GetSystemDateTimeResponse(ResponseState.StatusCode.Timeout);
                    }

                    return new GetSystemDateTimeResponse(getTimeDto.DateTime);
                }, request
            );
        }

        public override SetSystemDateTimeResponse ProcessRequest(SetSystemDateTimeRequest request)
        {
            return ExecuteRequest(
                setSystemTimeRequest =>
                {
                    // Converted to UTC before sending; under .NET rules, a value of Unspecified
                    // kind is treated as local time for this conversion. The response returns this
                    // UTC value, not a time read back from the server.
                    var setTime = setSystemTimeRequest.NewTime.ToUniversalTime();
                    var setTimeDto = new DateTimeDto(setTime, null);
                    var res = _SystemRestApi.Value.PutDateTimeAsync(
                            setTimeDto,
                            Guid.NewGuid(),
                            setSystemTimeRequest.CancellationToken
                        )
                        .GetAwaiter().GetResult();

                    if (null == res)
                    {
                        return new SetSystemDateTimeResponse(ResponseState.StatusCode.Timeout);
                    }

                    return new SetSystemDateTimeResponse(setTime);
                }, request
            );
        }

        /// <summary>
        /// Takes the user of a login or logout into the context. A user below the forcing
        /// permission ends forcing, the same way a request to disable it does.
        /// </summary>
        private void UpdateUserAndDeactivateForcingIfNecessary(User newUser)
        {
            Context.CurrentUser = newUser;
            // A null user counts as Everyone, so a logout that yields no user also ends forcing
            // whenever Everyone is below MIN_PERMISSION_FORCING.
            if (Context.IsForcingEnabled && (newUser?.CurrentPermission ?? Permission.Everyone) < RestApiDefinitions.MIN_PERMISSION_FORCING)
            {
                Context.IsForcingEnabled = false;
                RequestResetForcedValues();
            }
        }

        /// <summary>
        /// Reads Context.ModelApiImpl on every call, so a protocol set or replaced on the context
        /// is used by the next request. The log tag only names the caller in the fatal message.
        /// </summary>
        private bool EnsureModelApi(out IModelApiProtocol modelApiProtocol, string logTag)
        {
            modelApiProtocol = Context.ModelApiImpl;
            if (null == modelApiProtocol)
            {
                Logger.Fatal($"[{nameof(RestApiImpl)}.{logTag}] No model API set!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a generated-client Configuration from the common ApiConfiguration. Each call
        /// creates a new object and attaches the context's certificate validator to it, which is
        /// why UpdateConfigurationInternal clears the callback on the object it replaces.
        /// </summary>
        private Configuration ConvertConfiguration(ApiConfiguration configuration)
        {
            var res = new Configuration {
                AccessToken = configuration.AccessToken,
                BasePath = configuration.BasePath
            };

            // The key is added only when it is non-empty, so a configuration without a key gets no
            // x-api-key entry.
            if (!string.IsNullOrEmpty(configuration.ApiKey))
            {
                res.AddApiKeyPrefix(X_API_KEY_NAME, configuration.ApiKey);
            }

            // A zero TimeSpan leaves the client's own default timeout in place. Any other value is
            // cast to whole milliseconds: for example, 30 seconds becomes 30000 and 1.5 ms becomes
            // 1.
            if (configuration.Timeout != default(TimeSpan))
            {
                res.Timeout = (int) configuration.Timeout.TotalMilliseconds;
            }

            // Attached with += on a newly created object, so each converted configuration holds
            // this one validator delegate.
            res.ServerCertificateValidationCallback += Context.RemoteCertificateValidator.ServerCertificateValidationCallback;
            res.DateTimeFormat = "o"; // ISO-Format: yyyy-MM-dd'T'HH:mm:ss.fffffffK

            return res;
        }

        /// <summary>
        /// Maps interpreter results to response statuses: Success stays Success, NotReady becomes
        /// ServiceUnavailable, and Failure or any other code becomes UnknownError.
        /// </summary>
        private static ResponseState.StatusCode ConvertResultToResponseStatus(Result result)
        {
            switch (result.ResultCode)
            {
                case ResultCode.Success:
                    return ResponseState.StatusCode.Success;
                case ResultCode.Failure:
                    return ResponseState.StatusCode.UnknownError;
                case ResultCode.NotReady:
                    return ResponseState.StatusCode.ServiceUnavailable;
                default:
                    return ResponseState.StatusCode.UnknownError;
            }
        }

        /// <summary>
        /// Sends a reset-forced-values message and returns its status, although both callers in
        /// this class ignore that status.
        /// </summary>
        private ResponseState.StatusCode RequestResetForcedValues()
        {
            Logger.Debug($"[{nameof(RestApiImpl)}.{nameof(RequestResetForcedValues)}]");
            if (!EnsureModelApi(out var modelApiProtocol, nameof(RequestResetForcedValues)))
            {
                Logger.Fatal($"[{nameof(RestApiImpl)}.{nameof(RequestResetForcedValues)}] Model API was not set.");
                return ResponseState.StatusCode.UnknownError;
            }
            var msg = modelApiProtocol.MessageBuilder.BuildResetForcedValuesMessage();
            var dialogRequestMessage = new ModelApiMessage(modelApiProtocol.SerializeMessage(msg));

            // Sent with CancellationToken.None, so the reset cannot be cancelled by the request
            // that triggered it.
            var responseMsg = _ModelRestApi.Value.PostMessageAsync(
                    dialogRequestMessage,
                    Guid.NewGuid(),
                    CancellationToken.None
                )
                .GetAwaiter().GetResult()?.Message;

            if (null == responseMsg)
            {
                return ResponseState.StatusCode.Timeout;
            }

            var dialogResultMessage = modelApiProtocol.DeserializeMessage(responseMsg);
            // An error result is logged and converted. A null reply returns Timeout without
            // logging.
            var msgResult = modelApiProtocol.MessageInterpreter.GetResetForcedValuesResult(dialogResultMessage);
            if (msgResult.ResultCode != ResultCode.Success)
            {
                Logger.Error($"[{nameof(RestApiImpl)}.{nameof(RequestResetForcedValues)}] Received an error: {msgResult}");
                return ConvertResultToResponseStatus(msgResult);
            }

            return ResponseState.StatusCode.Success;
        }
        
        /// <summary>
        /// Combined into the Version property as 0.0.9.
        /// </summary>
        private const int VERSION_MAJOR = 0;
        private const int VERSION_MINOR = 0;
        private const int VERSION_BUILD = 9;

        /// <summary>
        /// The name under which ConvertConfiguration registers the API key with the generated
        /// client.
        /// </summary>
        private const string X_API_KEY_NAME                   = "x-api-key";
        /// <summary>
        /// Decrypted in the pairing request and sent as the argument of the start-pairing call.
        /// </summary>
        private const string AUTHENTICATOR_ID                 = "AUTHENTICATOR_ID_PLACEHOLDER";

        /// <summary>
        /// Shared by all three clients and replaced in UpdateConfigurationInternal. Pairing leaves
        /// it unchanged and gives the clients client a separately converted copy.
        /// </summary>
        private       Configuration             _RestApiConfiguration;
        
        /// <summary>
        /// Created on first access by the constructor's factories. Check IsValueCreated before
        /// touching Value whenever creating the client is not wanted.
        /// </summary>
        private readonly Lazy<ISystemApi>   _SystemRestApi;
        private readonly Lazy<IClientsApi>  _ClientRestApi;
        private readonly Lazy<IModelApiApi> _ModelRestApi;
    }
}
