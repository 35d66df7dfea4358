/*
 * Builds the request messages for model API version 0.0.1. Each builder stamps a fresh GUID
 * message ID and the current ParticipantId, asks the DTO converter for the numeric command code
 * and payload, and wraps them in a CustomMessage, ModelIdsMessage, ModelsMessage or
 * PropertiesMessage. SetDtoConverter must be called before any builder that uses the converter,
 * otherwise EnsureModelApiDtoConverter throws InvalidOperationException; BuildGetValuesMessage
 * needs no converter. ParticipantId is read at build time, so changing it affects only messages
 * built afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Communication.Common.Api.Requests.Errors;
using Communication.Common.Api.Requests.Login;
using Communication.Common.Data;
using Communication.Common.Values;
using Communication.Common.Values.Concrete;
using Communication.REST.ModelApi.Data.Shared;
using Communication.REST.ModelApi.Protocol.Shared;
using Communication.REST.ModelApi.Protocol.Shared.Def;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages;
using Communication.REST.ModelApi.Protocol.v0_0_1.Messages.Def;

namespace Communication.REST.ModelApi.Protocol.v0_0_1
{
    internal class MessageBuilder : IMessageBuilder
    {
        /// <summary>
        /// Starts empty, so messages built before it is assigned carry an empty participant ID.
        /// </summary>
        public string ParticipantId { get; set; } = string.Empty;

        /// <summary>
        /// Null until SetDtoConverter is called; passing null there returns the builder to the
        /// state where converter-based builders throw.
        /// </summary>
        private IModelApiDtoConverter _DtoConverter;

        public void SetDtoConverter(IModelApiDtoConverter dtoConverter)
        {
            _DtoConverter = dtoConverter;
        }

        #region IMessageBuilder implementation

        public IModelApiMessage BuildGetUiStructureMessage()
        {
            int commandCode = EnsureModelApiDtoConverter().GetCommandCode(ModelApiCommand.GetUiStructure);
            return new CustomMessage(GetNewMessageId(), ParticipantId, commandCode);
        }

        /// <summary>
        /// The requested language is sent as a single payload model built by the converter.
        /// </summary>
        public IModelApiMessage BuildGetLanguageFileMessage(Language language)
        {
            IModelApiDtoConverter converter = EnsureModelApiDtoConverter();
            IBaseModel payload = converter.ToLanguageFileRequestPayload(language);
            int commandCode = converter.GetCommandCode(ModelApiCommand.GetLanguageFile);
            return new CustomMessage(GetNewMessageId(), ParticipantId, commandCode)
            {
                Payload = new[] {payload}
            };
        }

        /// <summary>
        /// The IDs are copied with ToList, so later changes to the caller's sequence do not alter
        /// the message; an empty sequence yields a message with no IDs.
        /// </summary>
        public IModelApiMessage BuildGetValuesMessage(IEnumerable<string> valueIds)
        {
            if (valueIds == null)
            {
                throw new ArgumentNullException(nameof(valueIds));
            }

            return new ModelIdsMessage(MessageCode.Get, GetNewMessageId(), ParticipantId, valueIds.ToList());
        }

        public IModelApiMessage BuildSetValueMessage(IValue value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            IModelApiDtoConverter converter = EnsureModelApiDtoConverter();
            // Time schedules travel as whole models in a ModelsMessage, while every other value is
            // split into object/property pairs, each wrapped in an Accessor and sent as a
            // PropertiesMessage.
            if (value is TimeScheduleValue)
            {
                List<IBaseModel> payload = converter.ToBaseModel(value).ToList();
                return new ModelsMessage(MessageCode.Set, GetNewMessageId(), ParticipantId, payload);
            }

            List<Property> properties = converter.ToValueProperties(value)
                .Select(x => new Property(new Accessor(x.ObjectId, x.PropertyName), x.Value)).ToList();
            return new PropertiesMessage(MessageCode.Set, GetNewMessageId(), ParticipantId, properties);
        }

        public IModelApiMessage BuildChangeUserMessage(LoginCredentials credentials)
        {
            IModelApiDtoConverter converter = EnsureModelApiDtoConverter();

            // Logout?
            if (credentials == null)
            {
                int logoutCommandCode = converter.GetCommandCode(ModelApiCommand.LogoutLicenseUser);
                return new CustomMessage(GetNewMessageId(), ParticipantId, logoutCommandCode);
            }

            // Change or login

            IBaseModel payload = converter.ToChangeUserRequestPayload(credentials);

            // The payload is converted before the type is checked, so for an unsupported type the
            // converter still runs before NotSupportedException is thrown.
            ModelApiCommand modelApiCommand;
            switch (credentials.Type)
            {
                case LoginCredentials.CredentialsType.License:
                    modelApiCommand = ModelApiCommand.ChangeUserRoleWithLicense;
                    break;

                case LoginCredentials.CredentialsType.ChangePermissionAlreadyLoggedIn:
                    modelApiCommand = ModelApiCommand.ChangeUserRoleWhenLoggedInWithLicense;
                    break;

                // User-and-password logins, and any type not listed, are rejected in this protocol
                // version.
                case LoginCredentials.CredentialsType.UserAndPassword:
                default:
                    throw new NotSupportedException($"Credentials of type '{credentials.Type}' are not supported by this version.");
            }

            var commandCode = converter.GetCommandCode(modelApiCommand);
            return new CustomMessage(GetNewMessageId(), ParticipantId, commandCode)
            {
                Payload = new[] { payload }
            };
        }

        public IModelApiMessage BuildGetCustomerInfoMessage()
        {
            throw new NotImplementedException("BuildGetCustomerInfoMessage not implemented yet!");
        }

        public IModelApiMessage BuildGetErrorLogsMessage(int startIndex, int endIndex)
        {
            // Equal indices are accepted, for example 5 to 5; only a start beyond the end throws.
            if (startIndex > endIndex)
            {
                throw new ArgumentException("Start index cannot be greater than the end index!");
            }

            IModelApiDtoConverter converter = EnsureModelApiDtoConverter();
            IBaseModel payload = converter.ToGetErrorLogsPayload(startIndex, endIndex);
            int commandCode = converter.GetCommandCode(ModelApiCommand.GetErrorHistory);
            return new CustomMessage(GetNewMessageId(), ParticipantId, commandCode)
            {
                Payload = new[] {payload}
            };
        }

        public IModelApiMessage BuildAcknowledgeErrorMessage(ErrorEntryKey errorKey)
        {
            IModelApiDtoConverter converter = EnsureModelApiDtoConverter();
            IBaseModel payload = converter.ToAcknowledgeErrorPayload(errorKey);
            int commandCode = converter.GetCommandCode(ModelApiCommand.AcknowledgeErrors);
            return new CustomMessage(GetNewMessageId(), ParticipantId, commandCode)
            {
                Payload = new[] { payload }
            };
        }

        /// <summary>
        /// Like the UI structure request, this sends only a command code with no payload.
        /// </summary>
        public IModelApiMessage BuildResetForcedValuesMessage()
        {
            int commandCode = EnsureModelApiDtoConverter().GetCommandCode(ModelApiCommand.ResetForcedIos);
            return new CustomMessage(GetNewMessageId(), ParticipantId, commandCode);
        }

        #endregion IMessageBuilder implementation

        #region Helper

        /// <summary>
        /// Every message gets a new GUID string as its ID.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetNewMessageId() => Guid.NewGuid().ToString();

        /// <summary>
        /// Throws instead of returning null, so callers can use the result directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private IModelApiDtoConverter EnsureModelApiDtoConverter() => _DtoConverter ?? throw new InvalidOperationException("Cannot proceed without a model API data parser instance!");

        #endregion Helper
    }
}
