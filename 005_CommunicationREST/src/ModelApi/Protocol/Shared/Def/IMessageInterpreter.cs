using System;
using System.Collections.Generic;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Info;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Dto;

namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    /// <summary>
    /// Interface for message interpreters being able to convert responses of different calls into model api messages.
    /// See <see cref="Communication.REST.ModelApi.Protocol"/> for more information.
    /// </summary>
    interface IMessageInterpreter
    {
        /// <summary>
        /// Must be set before any Get call that converts payloads.
        /// </summary>
        void SetDtoConverter(IModelApiDtoConverter dtoConverter);

        /// <summary>
        /// Turns a message timestamp into a DateTime; passed by readonly reference.
        /// </summary>
        DateTime ConvertTimestamp(in long timestamp);

        /// <summary>
        /// Interprets a get ui structure response.
        /// </summary>
        /// <param name="uiStructureMessage">The response model api message.</param>
        /// <param name="uiStructure">The out of the ui structure.</param>
        /// <returns>The result status.</returns>
        Result GetUiStructure(IModelApiMessage uiStructureMessage, out UiStructure uiStructure);

        /// <summary>
        /// Interprets a get language file response.
        /// </summary>
        /// <param name="langFileMessage">The response model api message.</param>
        /// <param name="languageFile">The out of the language file.</param>
        /// <returns>The result status.</returns>
        Result GetLanguageFile(IModelApiMessage langFileMessage, out IReadOnlyDictionary<TextId, string> languageFile);

        /// <summary>
        /// On failure, loginFailureReason tells why and user may be unset.
        /// </summary>
        Result GetChangedUser(IModelApiMessage changeUserMessage, out User user, out LoginFailureReason loginFailureReason);
        Result GetValues(IModelApiMessage valuesMessage, out IReadOnlyList<IValue> values);
        /// <summary>
        /// Needs the request as well as the response so the response can be matched against what
        /// was sent.
        /// </summary>
        Result VerifySetValuesResponse(IModelApiMessage responseMessage, IModelApiMessage requestMessage);
        Result GetCustomerInformation(IModelApiMessage responseMessage, out CustomerInformation customerInformation);
        /// <summary>
        /// historySize is the full history size, which can exceed the number of entries returned.
        /// </summary>
        Result GetErrorLogs(IModelApiMessage errorLogsMessage, out IReadOnlyCollection<ErrorLogEntry> errorLogs, out int historySize);
        /// <summary>
        /// wasAcknowledged reports the device's answer; the Result covers the exchange itself.
        /// </summary>
        Result GetAcknowledgeErrorResult(IModelApiMessage acknowledgeResponse, out bool wasAcknowledged);
        Result GetResetForcedValuesResult(IModelApiMessage resetForcedValuesResponse);
    }
}
