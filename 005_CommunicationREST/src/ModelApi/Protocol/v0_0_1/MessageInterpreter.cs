/*
 * Turns the model API's response messages into the values callers need, such as a UI structure, a
 * language file, a changed user, value lists, error logs and acknowledgement or set-value
 * outcomes. Each reader of a custom message follows one path: fetch the converter, which must be
 * set through SetDtoConverter first, map the command to its code, then check with
 * EnsureCustomMessage that the message is a CustomMessage with that code. A missing Result then
 * throws; a non-success Result is returned with null outputs, and otherwise
 * EnsureCustomPayloadSingleItem demands exactly one payload model for the converter to decode.
 * Protocol mismatches raise ModelApiProtocolException, while failures the device reports come back
 * as a Result. GetValues and VerifySetValuesResponse instead read typed lists that pair each model
 * or accessor with its own result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Common;
using Common.Util;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v0_0_1.Json.Model;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def;
using Newtonsoft.Json.Linq;
using Communication.Common;
using Logging;

namespace Communication.REST.ModelApi.Protocol.v0_0_1
{
    /// <summary>
    /// The only state is the converter, so one instance serves the v0.0.1 protocol for any number
    /// of messages once that converter is set.
    /// </summary>
    internal class MessageInterpreter : IMessageInterpreter
    {
        /// <summary>
        /// Null until SetDtoConverter runs, and every method that reaches
        /// EnsureModelApiDtoConverter throws InvalidOperationException while it stays null.
        /// </summary>
        private IModelApiDtoConverter _DtoConverter;
        
        /// <summary>
        /// Replaces any earlier converter. Passing null puts the interpreter back into the state
        /// where converter-dependent calls throw.
        /// </summary>
        public void SetDtoConverter(IModelApiDtoConverter dtoConverter)
        {
            _DtoConverter = dtoConverter;
        }

        /// <summary>
        /// Reads the value as milliseconds since the Unix epoch in UTC and returns it in the
        /// machine's local time zone. Values outside the range DateTimeOffset supports throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static DateTime ConvertTimestamp(in long timestamp) => DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime;
        /// <summary>
        /// The explicit interface member forwards to the static method, so the static form stays
        /// usable without an instance.
        /// </summary>
        DateTime IMessageInterpreter.ConvertTimestamp(in long timestamp) => ConvertTimestamp(in timestamp);


        public Result GetUiStructure(IModelApiMessage uiStructureMessage, out UiStructure uiStructure)
        {
            IModelApiDtoConverter modelApiDtoConverter = EnsureModelApiDtoConverter();
            // The expected code comes from the converter's command mapping, not from a constant in
            // this class.
            int expectedCustomCode = modelApiDtoConverter.GetCommandCode(ModelApiCommand.GetUiStructure);

            // Throws ArgumentNullException for a null message, and ModelApiProtocolException for a
            // message of another type or with another custom code.
            EnsureCustomMessage(uiStructureMessage, expectedCustomCode, out Result result, out ICollection<IBaseModel> customMessagePayload);
            if (result == null)
                throw new ModelApiProtocolException("Result property was expected for the UI structure response.");
            // A failure the device reports is handed back unchanged, and the payload is not
            // inspected at all.
            if (result.ResultCode != ResultCode.Success)
            {
                uiStructure = null;
                return result;
            }

            // Throws unless the payload holds exactly one model.
            EnsureCustomPayloadSingleItem(customMessagePayload, out IBaseModel modelPayload);
            // The JSON is built once and used for both validation and parsing.
            JObject uiStructureJObject = modelPayload.ToJObject();
            // Validation only logs what a rejected template lacks; the template is parsed all the
            // same.
            modelApiDtoConverter.ValidateUiTemplateJson(uiStructureJObject);

            // Example: a message timestamp of 0 converts to the epoch year, or to the year before
            // it in zones behind UTC. Either way it passes the check below and is replaced.
            DateTime timestamp = ConvertTimestamp(uiStructureMessage.Timestamp);
            // A timestamp at or before the epoch year, for example a zero or missing value, counts
            // as invalid. The replacement is local time, like the converted timestamps.
            if (timestamp.Year <= DateTime.UnixEpoch.Year)
            {
                Logger.Default().Fatal($"[{nameof(MessageInterpreter)}.{nameof(GetUiStructure)}] Invalid message timestamp: {timestamp}. Setting timestamp to now.");
                timestamp = DateTime.Now;
            }
            // The parsed structure carries the checked timestamp, never the raw epoch value.
            uiStructure = modelApiDtoConverter.ParseUiStructureJson(uiStructureJObject, timestamp);
            return result;
        }

        /// <summary>
        /// Follows the same path as GetUiStructure, but with the language-file command and no
        /// timestamp. The single payload model becomes a read-only map from TextId to text.
        /// </summary>
        public Result GetLanguageFile(IModelApiMessage langFileMessage, out IReadOnlyDictionary<TextId, string> languageFile)
        {
            IModelApiDtoConverter modelApiDtoConverter = EnsureModelApiDtoConverter();
            int expectedCustomCode = modelApiDtoConverter.GetCommandCode(ModelApiCommand.GetLanguageFile);

            EnsureCustomMessage(langFileMessage, expectedCustomCode, out Result result, out ICollection<IBaseModel> customMessagePayload);
            if (result == null)
                throw new ModelApiProtocolException("Result property was expected for the UI structure response.");
            if (result.ResultCode != ResultCode.Success)
            {
                languageFile = null;
                return result;
            }

            EnsureCustomPayloadSingleItem(customMessagePayload, out IBaseModel modelPayload);
            languageFile = modelApiDtoConverter.ToLanguageFile(modelPayload);
            return result;
        }

        /// <summary>
        /// Three kinds of response are told apart in order: a logout, a role change while already
        /// logged in, and otherwise the role-change-with-license response, which is the only kind
        /// that yields a user from the payload.
        /// </summary>
        public Result GetChangedUser(IModelApiMessage changeUserMessage, out User user, out LoginFailureReason failureReason)
        {
            IModelApiDtoConverter converter = EnsureModelApiDtoConverter();

            // A logout always yields a new user with Customer permission. The message's Result is
            // returned as it stands, even when it is null or not a success, because this shortcut
            // checks neither.
            if (IsCustomMessageWithCommandCode(changeUserMessage, ModelApiCommand.LogoutLicenseUser, result: out var returnResult))
            {
                user = new User(Permission.Customer);
                failureReason = LoginFailureReason.None;
                return returnResult;
            }

            // For this command the caller gets only the result. The user is null and no payload is
            // read.
            if(IsCustomMessageWithCommandCode(changeUserMessage, ModelApiCommand.ChangeUserRoleWhenLoggedInWithLicense, result: out returnResult))
            {
                user = null;
                failureReason = LoginFailureReason.None;
                return returnResult;
            }

            // Validate the request; this also retrieves the 'Result' object.
            int expectedCustomCode = converter.GetCommandCode(ModelApiCommand.ChangeUserRoleWithLicense);
            // Any other message must be the ChangeUserRoleWithLicense response, or this call
            // throws.
            EnsureCustomMessage(changeUserMessage, expectedCustomCode, out Result result, out ICollection<IBaseModel> customMessagePayload);
            if (result == null)
                throw new ModelApiProtocolException("Result property was expected for the UI structure response.");

            // If the result is not 'Success' then use it...
            EnsureCustomPayloadSingleItem(customMessagePayload, out IBaseModel modelPayload);
            // The login status is read before the result code is checked, so a failed response
            // still reports its reason. A response without exactly one payload item throws, even
            // when it is a failure.
            failureReason = converter.GetLoginStatus(modelPayload);
            if (result.ResultCode != ResultCode.Success)
            {
                user = null;
                return result;
            }

            // A success that carries a failure reason counts as inconsistent. For example, Success
            // with some non-None reason becomes a new Failure result with a null user, and
            // failureReason keeps that reason.
            if (failureReason != LoginFailureReason.None)
            {
                Logger.Default().Error($"[{nameof(MessageInterpreter)}.{nameof(GetChangedUser)}] Login failure reason did not match result code. FailureReason={failureReason}");
                user = null;
                return new Result(ResultCode.Failure, ResultType.None, null, $"Login failure reason did not match result code.");
            }

            // otherwise use the custom payload!
            user = converter.ToUser(modelPayload);
            return result;
        }

        /// <summary>
        /// Collects the values of every model the device answered successfully. Failed entries are
        /// only logged and add no values.
        /// </summary>
        public Result GetValues(IModelApiMessage valuesMessage, out IReadOnlyList<IValue> values)
        {
            // The type check comes before the converter lookup. A null or differently typed
            // message therefore throws ModelApiProtocolException even when no converter is set.
            if (valuesMessage is ModelsWithResultsMessage valuesResponse)
            {
                // The capacity is only an estimate, because one model may yield several values or
                // none.
                var valuesList = new List<IValue>(valuesResponse.ModelsAndResults.Count);
                IModelApiDtoConverter converter = EnsureModelApiDtoConverter();
                // All values share the time the message was stamped. Unlike GetUiStructure, this
                // path does not check for an epoch-year timestamp.
                DateTime messageReceivedTimestamp = ConvertTimestamp(valuesMessage.Timestamp);

                var anySuccess = false;
                foreach (var (baseModel, result) in valuesResponse.ModelsAndResults)
                {
                    if (result.ResultCode == ResultCode.Success)
                    {
                        anySuccess = true;

                        // Each successful model is wrapped as a change with an Unknown change
                        // code, because ParseValueUpdates consumes model changes rather than bare
                        // models.
                        var modelChange = new ModelChangesMessage.ModelChange(ChangeCode.Unknown, baseModel, messageReceivedTimestamp);

                        IEnumerable<IValue> changedValues = converter.ParseValueUpdates(modelChange.Yield());
                        valuesList.AddRange(changedValues.SkipNull());
                    }
                    else
                    {
                        Logger.Default().Error($"[{nameof(MessageInterpreter)}.{nameof(GetValues)}] Error result: {result}");
                    }
                }

                values = valuesList;
                // Example: with three pairs of which one succeeded, the result is Success and
                // holds only that model's values. With no pairs at all, or only failures, the
                // result is Failure and the list is empty.
                return anySuccess
                    ? new Result(ResultCode.Success)
                    : new Result(ResultCode.Failure);
            }

            string errorMessage = ("Unexpected response for GetValues(): Response=" + valuesMessage?.GetType().Name);
            Logger.Default().Fatal("[MessageInterpreter.GetValues] " + errorMessage);
            throw new ModelApiProtocolException(errorMessage);
        }

        /// <summary>
        /// Takes the response first and the request second. Only two pairings are accepted:
        /// properties with accessors-with-results, and models with model-ids-with-results. Every
        /// other pairing, including a null on either side, is logged and thrown.
        /// </summary>
        public Result VerifySetValuesResponse(IModelApiMessage responseMessage, IModelApiMessage requestMessage)
        {
            if (requestMessage is PropertiesMessage propertiesRequest && responseMessage is AccessorsWithResultsMessage accessorsWithResultsResponse)
            {
                return VerifySetValuesResponseFromPropertiesRequest(propertiesRequest, accessorsWithResultsResponse);
            }

            if (requestMessage is ModelsMessage modelsRequest && responseMessage is ModelIdsWithResultsMessage response)
            {
                return VerifySetValuesResponseFromModelsRequest(modelsRequest, response);
            }

            var errorMessage = ("Unexpected request/response combination: Request=" + requestMessage?.GetType().Name + ", Response=" + responseMessage?.GetType().Name);
            Logger.Default().Fatal("[MessageInterpreter.VerifySetValuesResponse] " + errorMessage);
            throw new ModelApiProtocolException(errorMessage);
        }
        
        public Result GetCustomerInformation(IModelApiMessage responseMessage, out CustomerInformation customerInformation)
        {
            // The builder has no customer information request in this version either.
            throw new NotImplementedException("GetCustomerInformation not implemented yet!");
        }

        /// <summary>
        /// Same path as the other custom readers. On a reported failure historySize is -1 and
        /// errorLogs is null; on success the converter supplies both from the single payload model.
        /// </summary>
        public Result GetErrorLogs(IModelApiMessage errorLogsMessage, out IReadOnlyCollection<ErrorLogEntry> errorLogs, out int historySize)
        {
            IModelApiDtoConverter modelApiDtoConverter = EnsureModelApiDtoConverter();
            int expectedCustomCode = modelApiDtoConverter.GetCommandCode(ModelApiCommand.GetErrorHistory);

            EnsureCustomMessage(errorLogsMessage, expectedCustomCode, out Result result, out ICollection<IBaseModel> customMessagePayload);
            if (result == null)
                throw new ModelApiProtocolException("Result property was expected for the error logs response.");
            if (result.ResultCode != ResultCode.Success)
            {
                errorLogs = null;
                historySize = -1;
                return result;
            }

            EnsureCustomPayloadSingleItem(customMessagePayload, out IBaseModel modelPayload);
            errorLogs = modelApiDtoConverter.ToErrorLogs(modelPayload, out historySize);
            return result;
        }

        /// <summary>
        /// The payload is neither read nor counted here. wasAcknowledged is true exactly when the
        /// result code is Success.
        /// </summary>
        public Result GetAcknowledgeErrorResult(IModelApiMessage acknowledgeResponse, out bool wasAcknowledged)
        {
            IModelApiDtoConverter modelApiDtoConverter = EnsureModelApiDtoConverter();
            int expectedCustomCode = modelApiDtoConverter.GetCommandCode(ModelApiCommand.AcknowledgeErrors);

            EnsureCustomMessage(acknowledgeResponse, expectedCustomCode, out Result result, out ICollection<IBaseModel> customMessagePayload);
            if (result == null)
                throw new ModelApiProtocolException("Result property was expected for the error logs response.");

            wasAcknowledged = result.ResultCode == ResultCode.Success;
            return result;
        }

        /// <summary>
        /// Only checks the message type, the code and that a result is present, then returns that
        /// result. The payload is ignored.
        /// </summary>
        public Result GetResetForcedValuesResult(IModelApiMessage resetForcedValuesResponse)
        {
            IModelApiDtoConverter modelApiDtoConverter = EnsureModelApiDtoConverter();
            int expectedCustomCode = modelApiDtoConverter.GetCommandCode(ModelApiCommand.ResetForcedIos);

            EnsureCustomMessage(resetForcedValuesResponse, expectedCustomCode, out Result result, out ICollection<IBaseModel> customMessagePayload);
            if (result == null)
                throw new ModelApiProtocolException("Result property was expected for the reset forced values response.");

            return result;
        }

        /// <summary>
        /// Returns false with a null result for a null or non-custom message. For a custom message
        /// the result is taken from it even when the code does not match, so callers must ignore
        /// the result when this returns false.
        /// </summary>
        private bool IsCustomMessageWithCommandCode(IModelApiMessage message, ModelApiCommand expectedCommand, out Result result)
        {
            if (message is CustomMessage customMessage)
            {
                IModelApiDtoConverter modelApiDtoConverter = EnsureModelApiDtoConverter();
                result = customMessage.Result;
                return customMessage.CustomCode == modelApiDtoConverter.GetCommandCode(expectedCommand);
            }
            else
            {
                result = null;
                return false;
            }
        }
        
        /// <summary>
        /// The attribute is only an inlining hint to the JIT and does not change behavior.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private IModelApiDtoConverter EnsureModelApiDtoConverter()
        {
            return _DtoConverter ?? throw new InvalidOperationException("Cannot proceed without a model API data parser instance!");
        }

        /// <summary>
        /// The checks run in a fixed order: null, then type, then custom code. Result and Payload
        /// are passed out without checks, so either may be null.
        /// </summary>
        private static void EnsureCustomMessage(IModelApiMessage message, int customCode, out Result result, out ICollection<IBaseModel> payload)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (!(message is CustomMessage customMessage))
                throw new ModelApiProtocolException("Message was not of expected type. " +
                                                    $"Expected: '{nameof(CustomMessage)}'; Actual: '{message.GetType().Name}'");
            if (customMessage.CustomCode != customCode)
                throw new ModelApiProtocolException("Message custom code was not the expected one. " +
                                                    $"Expected: '{customCode}'; Actual: '{customMessage.CustomCode}'");
            result = customMessage.Result;
            payload = customMessage.Payload;
        }

        /// <summary>
        /// Example: a payload of zero or two models throws, and the message names that count. Only
        /// a count of exactly one gets through, and that one model is taken.
        /// </summary>
        private static void EnsureCustomPayloadSingleItem(ICollection<IBaseModel> customMessagePayload, out IBaseModel singlePayload)
        {
            if (customMessagePayload == null)
                throw new ModelApiProtocolException("Expected a single custom payload item for the custom message but it was nul.");
            if (customMessagePayload.Count != 1)
                throw new ModelApiProtocolException($"Expected a single custom payload item for the custom message but it was {customMessagePayload.Count}.");
            singlePayload = customMessagePayload.First();
        }

        /// <summary>
        /// Walks the request's accessors in order and stops at the first problem. A non-success
        /// result is returned as the response holds it, and an accessor missing from the response
        /// becomes a new Failure. Response entries the request never named are ignored, and an
        /// empty request gives Success.
        /// </summary>
        private Result VerifySetValuesResponseFromPropertiesRequest(
            PropertiesMessage propertiesRequest,
            AccessorsWithResultsMessage accessorsWithResultsResponse)
        {
            Accessor[] accessorsArray = propertiesRequest.Properties.Select(x => x.Accessor).ToArray();
            for (int i = 0; i < accessorsArray.Length; ++i)
            {
                Accessor requestAccessor = accessorsArray[i];
                // Find the accessor in the response.
                if (accessorsWithResultsResponse.AccessorsWithResults.Any(x => x.Item1.Equals(requestAccessor)))
                {
                    (Accessor responseAccessor, Result result) correspondingAccessorWithResult =
                        accessorsWithResultsResponse.AccessorsWithResults.First(x => x.Item1.Equals(requestAccessor));
                    // If the response lists an accessor more than once, only its first entry is
                    // checked.
                    if (correspondingAccessorWithResult.result.ResultCode != ResultCode.Success)
                    {
                        Logger.Default().Error("[MessageInterpreter.VerifySetValuesResponse] Unsuccessful result.\r\n" +
                                               $"Accessor:\r\n{correspondingAccessorWithResult.responseAccessor},\r\n" +
                                               $"Result:\r\n{correspondingAccessorWithResult.result}");
                        return correspondingAccessorWithResult.result;
                    }
                }
                else
                {
                    Logger.Default().Error("[MessageInterpreter.VerifySetValuesResponse] Expected accessor not found in AccessorsWithResultsMessage");
                    return new Result(ResultCode.Failure);
                }
            }
            return new Result(ResultCode.Success);
        }

        /// <summary>
        /// Works like the properties variant, but matches model ids with case-sensitive ordinal
        /// comparison, so "Abc" and "abc" count as different models.
        /// </summary>
        private Result VerifySetValuesResponseFromModelsRequest(
            ModelsMessage modelsRequest, 
            ModelIdsWithResultsMessage response)
        {
            string[] modelIdsArray = modelsRequest.BaseModels.Select(x => x.Id).ToArray();
            for (int i = 0; i < modelIdsArray.Length; ++i)
            {
                string requestModelId = modelIdsArray[i];
                // Find the model ID in the response.
                if (response.ModelIdsAndResults.Any(x => x.Item1.Equals(requestModelId, StringComparison.Ordinal)))
                {
                    (string responseModelId, Result result) correspondingModelIdWithResult =
                        response.ModelIdsAndResults.First(x => x.Item1.Equals(requestModelId, StringComparison.Ordinal));
                    // As with accessors, only the first response entry for a duplicated id is
                    // considered.
                    if (correspondingModelIdWithResult.result.ResultCode != ResultCode.Success)
                    {
                        Logger.Default().Error("[MessageInterpreter.VerifySetValuesResponse] Unsuccessful result.\r\n" +
                                               $"Model-ID:\r\n{correspondingModelIdWithResult.responseModelId},\r\n" +
                                               $"Result:\r\n{correspondingModelIdWithResult.result}");
                        return correspondingModelIdWithResult.result;
                    }
                }
                else
                {
                    Logger.Default().Error("[MessageInterpreter.VerifySetValuesResponse] Expected model ID not found in AccessorsWithResultsMessage");
                    return new Result(ResultCode.Failure);
                }
            }
            return new Result(ResultCode.Success);
        }
    }
}
