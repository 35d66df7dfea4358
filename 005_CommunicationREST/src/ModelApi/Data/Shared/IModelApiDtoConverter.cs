using System;
using System.Collections.Generic;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Dto;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages;
using Newtonsoft.Json.Linq;

namespace Communication.REST.ModelApi.Data.Shared
{
    /// <summary>
    /// Interface for a dto converter which is able to convert dto messages and payloads into dtos.
    /// See <see cref="Communication.REST.ModelApi.Data"/> for more information.
    /// </summary>
    interface IModelApiDtoConverter : ITemplateParser
    {
        /// <summary>
        /// The version of the converter.
        /// </summary>
        System.Version Version { get; }

        /* Payload Conversion methods */

        /// <summary>
        /// Converts a json object into a dto payload.
        /// </summary>
        /// <remarks>
        /// This method only converts a pure payload json.
        /// </remarks>
        /// <param name="json">The json object to convert.</param>
        /// <returns>The according dto object.</returns>
        IBaseModel FromJson(JObject json);

        /* General converter methods */

        /// <summary>
        /// Retrieves the code for a specific command.
        /// </summary>
        /// <remarks>
        /// This method assumes that every version of a converter has the same values for commands, but could have 
        /// different values for events. Since a code of a command should never change, this implementation is
        /// encapsulated in the <see cref="Generated.CommandCode"/> class, not on the converter.
        /// </remarks>
        /// <param name="command">The command to retrieve the code for.</param>
        /// <returns>The requested code.</returns>
        int GetCommandCode(ModelApiCommand command);

        /// <summary>
        /// Retrieves the command for a code.
        /// </summary>
        /// <remarks>
        /// This method assumes that every version of a converter has the same values for commands, but could have 
        /// different values for events. Since a code of a command should never change, this implementation is
        /// encapsulated in the <see cref="Generated.CommandCode"/> class, not on the converter.
        /// </remarks>
        /// <param name="commandCode">The code to retrieve the command for.</param>
        /// <returns>The requested command.</returns>
        ModelApiCommand GetCommand(int commandCode);

        /// <summary>
        /// Retrieves the event for a code and an optional payload.
        /// </summary>
        /// <remarks>
        /// This method assumes that every version of a converter has the same values for commands, but could have 
        /// different values for events. Every converter needs to return the appropriate event according to its version.
        /// Events will be defined in the <see cref="Generated.EventCode"/> class, which is based on the corresponding json schema.
        /// </remarks>
        /// <param name="eventCode">The code to retrieve the event for.</param>
        /// <param name="eventTimestamp">The timestamp of the event.</param>
        /// <param name="payload">An optional payload to attach to the event.</param>
        /// <returns>The requested event.</returns>
        ModelApiEvent GetEvent(int eventCode, DateTime eventTimestamp, IReadOnlyList<IBaseModel> payload = null);
        
        /* Operation specific converter methods */
                
        /// <summary>
        /// Converts a the language as <see cref="Communication.Common.Data.Language"/> object into an according
        /// request payload.
        /// </summary>
        /// <remarks>
        /// This method only converts the language into a pure request payload, e.g. without headers.
        /// </remarks>
        /// <param name="language">The language object to convert.</param>
        /// <returns>The according payload object.</returns>
        IBaseModel ToLanguageFileRequestPayload(Language language);

        /// <summary>
        /// Converts a base model of a language file into a json object describing a language file.
        /// </summary>
        /// <seealso cref="Communication.Common.Data.Text.LanguageFile"/>
        /// <param name="baseModel">The base model object to convert.</param>
        /// <returns>The according dto representing a language file.</returns>
        IReadOnlyDictionary<TextId, string> ToLanguageFile(IBaseModel baseModel);

        /// <summary>
        /// Converts a <see cref="Communication.Common.Api.Requests.Login.LoginCredentials"/> object into an according
        /// change user request payload.
        /// </summary>
        /// <remarks>
        /// This method only converts the credentials into a pure request payload, e.g. without headers.
        /// </remarks>
        /// <param name="credentials">The credentials object to convert.</param>
        /// <returns>The according payload object.</returns>
        IBaseModel ToChangeUserRequestPayload(LoginCredentials credentials);

        /// <summary>
        /// Converts a base model of a change user response into a <see cref="Communication.Common.Api.Requests.Login.User"/>. 
        /// </summary>
        /// <remarks>
        /// This method only converts the user data from a change user response message.
        /// </remarks>
        /// <param name="baseModel">The base model object to convert.</param>
        /// <returns>The user object.</returns>
        User ToUser(IBaseModel baseModel);

        /// <summary>
        /// Converts a base model of a change user response into a <see cref="Communication.Common.Api.Requests.Login.LoginFailureReason"/> enum.
        /// </summary>
        /// <param name="baseModel">The base model object to convert.</param>
        /// <returns>The login status of the activehunter logic.</returns>
        LoginFailureReason GetLoginStatus(IBaseModel baseModel);

        /// <summary>
        /// Converts a value into a list of base models.
        /// </summary>
        /// <remarks>
        /// The reason that a value can be converted into a list of models is that a converter might split up 
        /// several properties into multiple models.
        /// </remarks>
        /// <param name="value">The value to convert.</param>
        /// <returns>A list of models containing the values of the provided value.</returns>
        IEnumerable<IBaseModel> ToBaseModel(IValue value);

        /// <summary>
        /// Extracts the value properties of a value into a list of properties.
        /// </summary>
        /// <remarks>
        /// This method returns all further properties we are about to set. Writing values will be handled by <see cref="ToBaseModel"/> .
        /// </remarks>
        /// <param name="value">The value to convert.</param>
        /// <returns>A list of value properties containing the given properties.</returns>
        IEnumerable<PropertyValue> ToValueProperties(IValue value);

        /// <summary>
        /// Converts a list of model changes into value updates.
        /// </summary>
        /// <remarks>
        /// In addition to converting value changes, this method sets the source of the value to "External", since we expect only changes i.e. updates from outside.
        /// Therefore model changes can only contain smaller parts of a value, we need to map them into the cached model, to solely produce full value (update) objects.
        /// This is why it is crucial that the model cache is updated before executing this method.
        /// </remarks>
        /// <param name="modelChanges">List of model changes</param>
        /// <returns>A list of values</returns>
        IEnumerable<IValue> ParseValueUpdates(IEnumerable<ModelChangesMessage.ModelChange> modelChanges);

        /// <summary>
        /// Converts request for error logs into a base model.
        /// </summary>
        /// <param name="start">Index of the first error log entry.</param>
        /// <param name="end">Index of the last error log entry.</param>
        /// <returns>Base model for retrieving error logs.</returns>
        IBaseModel ToGetErrorLogsPayload(int start, int end);

        /// <summary>
        /// Converts a base model of a get error logs response into a <see cref="Communication.Common.Api.Requests.Errors.ErrorLogEntry"/> collection.
        /// </summary>
        /// <remarks>
        /// This method will do nothing in case if base model is null. Simulates invalid data.
        /// </remarks>
        /// <param name="errorLogsPayload">Payload of the get error logs response.</param>
        /// <param name="historySize">Size of error logs.</param>
        /// <returns>Error logs collection.</returns>
        IReadOnlyCollection<ErrorLogEntry> ToErrorLogs(IBaseModel errorLogsPayload, out int historySize);

        /// <summary>
        /// Converts error entry key into an acknowledge error base model.
        /// </summary>
        /// <param name="errorKey">Error entry key.</param>
        /// <returns>Base model for acknowledging an active error.</returns>
        IBaseModel ToAcknowledgeErrorPayload(ErrorEntryKey errorKey);
    }
}
