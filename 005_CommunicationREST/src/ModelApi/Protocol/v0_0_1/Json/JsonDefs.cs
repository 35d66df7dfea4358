using Communication.REST.ModelApi.Protocol.Shared.Dto;

namespace Communication.REST.ModelApi.Protocol.v0_0_1.Json {
    /// <summary>
    /// Definitions related to Protocol v0.0.1 (JSON).
    /// </summary>
    /// <remarks>
    /// This class and its sub-classes are internal, so that Protocol v0.1.0 can also define definitions with the same name.
    /// Please note that the DefinitionClasses or the contained fields must not be named differently between protocol versions.
    /// </remarks>
    internal static class JsonDefs
    {
        /// <summary>
        /// Definitions related to the Result property.
        /// </summary>
        internal static class ResultDefs
        {
            /// <summary>
            /// The Result property name.
            /// </summary>
            internal const string RESULT_PROPERTY = "_Result";

            /// <summary>
            /// The ResultCode property name.
            /// </summary>
            internal const string RESULT_CODE_PROPERTY = "_ResultCode";

            /// <summary>
            /// The ResultType property name.
            /// </summary>
            internal const string RESULT_TYPE_PROPERTY = "_ResultType";

            /// <summary>
            /// The Message property name.
            /// </summary>
            internal const string RESULT_MESSAGE_PROPERTY = "_Message";

            /// <summary>
            /// The DebugMessage property name.
            /// </summary>
            internal const string RESULT_DEBUG_MESSAGE_PROPERTY = "_DebugMessage";

            /// <summary>
            /// Gets the result code from its inner type.
            /// </summary>
            /// <param name="resultCode">The inner resultCode.</param>
            /// <returns>The read-out result code.</returns>
            internal static ResultCode GetResultCodeFromInt(int resultCode) => resultCode switch
            {
                0       => ResultCode.Success,
                1       => ResultCode.Failure,
                2       => ResultCode.NotReady,
                _       => ResultCode.Undefined
            };

            /// <summary>
            /// Gets the ResultType from a nullable inner type.
            /// </summary>
            /// <remarks>
            /// This handles non-existing type properties from the Protocol.
            /// E.g. when calling GET /protocols/1/models/MiscellaneousDefs/OemInfo with an empty OemInfo model.
            /// This result would include a result payload without the "ResultType" property.
            /// This property is mandatory for the software, but not defined in the protocol, so that empty OemInfo models return this.
            /// </remarks>
            internal static ResultType GetResultTypeFromInt(int? resultType) => resultType switch
            {
                null    => ResultType.Undefined,
                0       => ResultType.None,
                1       => ResultType.Info,
                2       => ResultType.Critical,
                _       => ResultType.Undefined
            };
        }

        /// <summary>
        /// Definitions related to an Accessor.
        /// </summary>
        internal static class AccessorDefs
        {
            /// <summary>
            /// The Accessor property name.
            /// </summary>
            internal const string ACCESSOR_PROPERTY = "_Accessor";

            /// <summary>
            /// The ParentId property name.
            /// </summary>
            internal const string ACCESSOR_PARENT_ID_PROPERTY = "_ParentId";

            /// <summary>
            /// The MemberName property name.
            /// </summary>
            internal const string ACCESSOR_MEMBER_NAME_PROPERTY = "_MemberName";
        }

        /// <summary>
        /// Definitions related to an AccessorsWithResults.
        /// </summary>
        internal static class AccessorsWithResultsMessageDefs
        {
            /// <summary>
            /// The AccessorsWithResults property name.
            /// </summary>
            internal const string ACCESSORS_WITH_RESULTS_ARRAY = "_AccessorsWithResults";
        }

        /// <summary>
        /// Definitions related to a CustomMessage.
        /// </summary>
        /// <remarks>
        /// Note that not all properties of the <see cref="MessageHeaderDefs"/> must be used in the different CustomMessages.
        /// The <see cref="MessageHeaderDefs.MESSAGE_CODE_PROPERTY"/> and <see cref="MessageHeaderDefs.MESSAGE_ID_PROPERTY"/> must not be used.
        /// </remarks>
        internal static class CustomMessageDefs
        {
            /// <summary>
            /// The Custom property name. Use this name in the message type property (<see cref="MessageHeaderDefs.MESSAGE_TYPE_PROPERTY"/>) for all CustomMessages.
            /// </summary>
            internal const string CUSTOM_PROPERTY = "_Custom";

            /// <summary>
            /// The CustomCode property name.
            /// </summary>
            internal const string CUSTOM_CODE_PROPERTY = "_CustomCode";

            /// <summary>
            /// The CustomPayload property name.
            /// </summary>
            internal const string CUSTOM_PAYLOAD_PROPERTY = "_CustomPayload";
        }

        /// <summary>
        /// Definitions related to a MessageHeader.
        /// </summary>
        internal static class MessageHeaderDefs
        {
            /// <summary>
            /// The MessageType property name.
            /// </summary>
            internal const string MESSAGE_TYPE_PROPERTY = "_MessageType";
            
            /// <summary>
            /// The MessageCode property name.
            /// </summary>
            internal const string MESSAGE_CODE_PROPERTY = "_MessageCode";
            
            /// <summary>
            /// The MessageId property name.
            /// </summary>
            internal const string MESSAGE_ID_PROPERTY = "_MessageId";
            
            /// <summary>
            /// The ParticipantId property name.
            /// </summary>
            internal const string PARTICIPANT_ID_PROPERTY = "_ParticipantId";

            /// <summary>
            /// The CorrelationId property name.
            /// </summary>
            internal const string CORRELATION_ID_PROPERTY = "_CorrelationId";

            /// <summary>
            /// The TimeStamp property name.
            /// </summary>
            internal const string TIMESTAMP_PROPERTY = "_TimeStamp";

            /// <summary>
            /// The Payload property name.
            /// </summary>
            internal const string PAYLOAD_PROPERTY = "_Payload";
        }

        /// <summary>
        /// Definitions related to a ModelChangesMessage.
        /// </summary>
        internal static class ModelChangeMessageDefs
        {
            /// <summary>
            /// The ModelChanged property name.
            /// </summary>
            internal const string CHANGES_ARRAY = "_ModelChanges";

            /// <summary>
            /// The ChangeCode property name.
            /// </summary>
            internal const string CHANGE_ITEM_CODE_PROPERTY = "_ChangeCode";

            /// <summary>
            /// The Model property name.
            /// </summary>
            internal const string CHANGE_ITEM_MODEL_PROPERTY = "_Model";

            /// <summary>
            /// The TimeStamp property name.
            /// </summary>
            internal const string CHANGE_ITEM_TIMESTAMP_PROPERTY = "_TimeStamp";
        }

        /// <summary>
        /// Definitions related to ModelIds.
        /// </summary>
        internal static class ModelIdsMessageDefs
        {
            /// <summary>
            /// The Ids property name.
            /// </summary>
            internal const string MODEL_IDS_ARRAY = "_ModelIds";
        }

        /// <summary>
        /// Definitions related to ModelIdsWithResults.
        /// </summary>
        internal static class ModelIdsWithResultsMessageDefs
        {
            /// <summary>
            /// The IdsWithResults array property name.
            /// </summary>
            internal const string IDS_WITH_RESULTS_ARRAY = "_ModelIdsWithResults";

            /// <summary>
            /// The ModelIdWithResults property name.
            /// </summary>
            internal const string MODEL_ID_PROPERTY = "_ModelId";
        }

        /// <summary>
        /// Definitions related to Models.
        /// </summary>
        internal static class ModelsMessageDefs
        {
            /// <summary>
            /// The Models array property name.
            /// </summary>
            internal const string MODELS_ARRAY = "_Models";
        }

        /// <summary>
        /// Definitions related to ModelsWithResults.
        /// </summary>
        internal static class ModelsWithResultsMessageDefs
        {
            /// <summary>
            /// The ModelsWithResults array property name.
            /// </summary>
            internal const string MODELS_ARRAY = "_ModelsWithResults";

            /// <summary>
            /// The Model property name.
            /// </summary>
            internal const string MODEL_PROPERTY = "_Model";
        }

        /// <summary>
        /// Definitions related to PropertiesWithResults.
        /// </summary>
        internal static class PropertiesMessageDefs
        {
            /// <summary>
            /// The PropertiesWithResults array property name.
            /// </summary>
            internal const string PROPERTIES_ARRAY = "_Properties";

            /// <summary>
            /// The ParentId property name.
            /// </summary>
            internal const string PARENT_ID_PROPERTY = "_ParentId";

            /// <summary>
            /// The MemberName property name.
            /// </summary>
            internal const string MEMBER_NAME_PROPERTY = "_MemberName";

            /// <summary>
            /// The Value property name.
            /// </summary>
            internal const string VALUE_PROPERTY = "_Value";
        }
    }
}
