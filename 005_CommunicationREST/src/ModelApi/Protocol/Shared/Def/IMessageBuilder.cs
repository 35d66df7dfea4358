using System.Collections.Generic;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.REST.ModelApi.Data.Shared;

namespace Communication.REST.ModelApi.Protocol.Shared.Def
{
    /// <summary>
    /// Interface for message builders being able to create dto messages based on operation requests.
    /// See <see cref="Communication.REST.ModelApi.Protocol"/> for more information.
    /// </summary>
    interface IMessageBuilder
    {
        /// <summary>
        /// Holds the participant id of the sender of the to be built messages.
        /// </summary>
        string ParticipantId { get; set; }

        /// <summary>
        /// Sets the dtoconverter to be used for serializing the dtos.
        /// </summary>
        /// <param name="dtoConverter">Converter to be used</param>
        void SetDtoConverter(IModelApiDtoConverter dtoConverter);

        /// <summary>
        /// Each builder call returns a message ready for serialization; the sender is taken from
        /// ParticipantId.
        /// </summary>
        IModelApiMessage BuildGetUiStructureMessage();

        /// <summary>
        /// The language becomes the request payload through the dto converter.
        /// </summary>
        IModelApiMessage BuildGetLanguageFileMessage(Language language);

        /// <summary>
        /// Requests the values with the given ids.
        /// </summary>
        IModelApiMessage BuildGetValuesMessage(IEnumerable<string> valueIds);

        /// <summary>
        /// Written properties come from the converter's ToBaseModel.
        /// </summary>
        IModelApiMessage BuildSetValueMessage(IValue value);

        IModelApiMessage BuildChangeUserMessage(LoginCredentials credentials);

        IModelApiMessage BuildGetCustomerInfoMessage();

        /// <summary>
        /// Start and end are indices of the first and last entries.
        /// </summary>
        IModelApiMessage BuildGetErrorLogsMessage(int startIndex, int endIndex);

        /// <summary>
        /// Builds a request to acknowledge the active error with this key.
        /// </summary>
        IModelApiMessage BuildAcknowledgeErrorMessage(ErrorEntryKey errorKey);

        IModelApiMessage BuildResetForcedValuesMessage();
    }
}
