using System;

namespace Communication.REST.ModelApi.Data.v0_2_5
{
    /// <summary>
    /// Defines values used during json dto to value entity converting
    /// </summary>
    internal static class ModelApiDtoConverterDefs
    {
        #region Public

        /// <summary>
        /// value of the _Type property of UiValue representing a numeric value
        /// </summary>
        public const string VALUE_TYPE_NUMBER_VALUE = "NumberValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a text value
        /// </summary>
        public const string VALUE_TYPE_TEXT_VALUE = "TextValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a string value
        /// </summary>
        public const string VALUE_TYPE_STRING_VALUE = "StringValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a string list value
        /// </summary>
        public const string VALUE_TYPE_STRING_LIST_VALUE = "StringListValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a boolean value
        /// </summary>
        public const string VALUE_TYPE_BOOLEAN_VALUE = "BooleanValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a manual number value
        /// </summary>
        public const string VALUE_TYPE_MANUAL_NUMBER_VALUE = "ManualNumberParameter";
        /// <summary>
        /// value of the _Type property of UiValue representing a manual boolean value
        /// </summary>
        public const string VALUE_TYPE_MANUAL_BOOL_VALUE = "ManualBoolValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a time schedule value
        /// </summary>
        public const string VALUE_TYPE_TIME_SCHEDULE_VALUE = "TimeScheduleValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a point array value
        /// </summary>
        public const string VALUE_TYPE_POINT_ARRAY_VALUE = "PointArrayValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a point of time value
        /// </summary>
        public const string VALUE_TYPE_POINT_OF_TIME_VALUE = "PointOfTimeValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a timestamp value
        /// </summary>
        public const string VALUE_TYPE_DATE_TIME_VALUE = "TimestampValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a limited numeric value
        /// </summary>
        public const string VALUE_TYPE_LIMITED_NUMBER_VALUE = "LimitedNumberValue";
        /// <summary>
        /// value of the _Type property of UiValue representing an IPv4 address value
        /// </summary>
        public const string VALUE_TYPE_IPV4_ADDRESS_VALUE = "IpV4AddressValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a relation value
        /// </summary>
        public const string VALUE_TYPE_RELATION_VALUE = "RelationValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a relation array value
        /// </summary>
        public const string VALUE_TYPE_RELATION_ARRAY_VALUE = "RelationArrayValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a manual string list value
        /// </summary>
        public const string VALUE_TYPE_MANUAL_STRING_LIST_VALUE = "ManualStringListValue";
        /// <summary>
        /// value of the _Type property of UiValue representing a directional manual number value
        /// </summary>
        public const string VALUE_TYPE_DIRECTIONAL_MANUAL_NUMBER_VALUE = "DirectionalManualNumberParameter";

        /// <summary>
        /// Value _Id property for all value types.
        /// </summary>
        public const string VALUE_META_ID = "_Id";
        /// <summary>
        /// Value Name property for all value types.
        /// </summary>
        public const string VALUE_META_NAME = "Name";
        /// <summary>
        /// Value TextId property for all value types.
        /// </summary>
        public const string VALUE_META_TEXT_ID = "TextId";
        /// <summary>
        /// Value FullQualifiedTextId property.
        /// </summary>
        public const string VALUE_META_FULL_QUALIFIED_TEXT_ID = "FullQualifiedTextId";
        /// <summary>
        /// Value UnitId property.
        /// </summary>
        public const string VALUE_META_UNIT_ID = "UnitId";
        /// <summary>
        /// Value UnitTextId property.
        /// </summary>
        public const string VALUE_META_UNIT_TEXT_ID = "UnitTextId";
        /// <summary>
        /// Value DefaultValue property.
        /// </summary>
        public const string VALUE_META_DEFAULT_VALUE = "DefaultValue";
        /// <summary>
        /// Value MinValue property.
        /// </summary>
        public const string VALUE_META_NUMERIC_MIN_VALUE = "Min";
        /// <summary>
        /// Value MaxValue property.
        /// </summary>
        public const string VALUE_META_NUMERIC_MAX_VALUE = "Max";
        /// <summary>
        /// Value DecimalPlaces property.
        /// </summary>
        public const string VALUE_META_NUMERIC_DECIMALS = "Decimal";
        /// <summary>
        /// Value StepWidth property.
        /// </summary>
        public const string VALUE_META_NUMERIC_STEP_WIDTH = "StepWidth";
        /// <summary>
        /// Value MinReference property.
        /// </summary>
        public const string VALUE_META_NUMERIC_LIMITED_MIN_REF = "MinRefValue";
        /// <summary>
        /// Value MaxReference property.
        /// </summary>
        public const string VALUE_META_NUMERIC_LIMITED_MAX_REF = "MaxRefValue";
        /// <summary>
        /// Value MinLength property.
        /// </summary>
        public const string VALUE_META_TEXT_MIN_LENGTH = "MinLength";
        /// <summary>
        /// Value MaxLength property.
        /// </summary>
        public const string VALUE_META_TEXT_MAX_LENGTH = "MaxLength";
        /// <summary>
        /// Value PossibleValues property.
        /// </summary>
        public const string VALUE_META_STRING_LIST_POSSIBLE_VALUES = "PossibleValues";
        /// <summary>
        /// Value SelectablePossibleValues property.
        /// </summary>
        public const string VALUE_META_STRING_LIST_SELECTABLE_POSSIBLE_VALUES = "SelectablePossibleValues";

        /// <summary>
        /// Value _Id property for all value types.
        /// </summary>
        public const string VALUE_ID = "_Id";
        /// <summary>
        /// Value property for all value types.
        /// </summary>
        public const string VALUE = "Value";
        /// <summary>
        /// Value IsEditable property for all value types.
        /// </summary>
        public const string VALUE_IS_EDITABLE = "Editable";
        /// <summary>
        /// Manual Value ManualValue property.
        /// </summary>
        public const string VALUE_MANUAL_VALUE = "ManualValue";
        /// <summary>
        /// Value Filed Value OperationMode
        /// </summary>
        public const string VALUE_OPERATION_MODE = "OperationMode";
        /// <summary>
        /// Operation Mode Auto (enum index)
        /// </summary>
        public const int VALUE_OPERATION_MODE_AUTO = 0;
        /// <summary>
        /// Operation Mode Manual (enum index)
        /// </summary>
        public const int VALUE_OPERATION_MODE_MANUAL = 1;

        /// <summary>
        /// The prefix of a TextId set by default
        /// </summary>
        public const string TEXT_ID_DEFAULT_PREFIX = "text-";
        /// <summary>
        /// The prefix of a TextId for info
        /// </summary>
        public const string TEXT_ID_INFO_PREFIX = "info-";
        /// <summary>
        /// The TextId placholder
        /// </summary>
        public const string TEXT_ID_PLACEHOLDER = "{}";

        /// <summary>
        /// Menu submenu header.
        /// </summary>
        public const string MENU_SUB_MENU = "Submenus";
        /// <summary>
        /// Menu submenu values header.
        /// </summary>
        public const string MENU_SUB_MENU_VALUES = "Values";

        /// <summary>
        /// Whether given type is not handled in any way (in or out)
        /// </summary>
        /// <param name="typeStr">The requested type</param>
        /// <returns>True if not handled</returns>
        public static bool IsIgnoredValueType(string typeStr)
        {
            // The match is an exact, case-sensitive string comparison against the _Type constants
            // above, so a name differing only in case or with extra whitespace is not treated as
            // ignored. A null typeStr matches no case and falls to the default, so it counts as
            // handled.
            switch (typeStr)
            {
                // These stacked labels fall through to a single return, so adding a type to the
                // ignored set only needs another case line here. Removing one makes that type
                // count as handled again.
                case VALUE_TYPE_IPV4_ADDRESS_VALUE:
                // Only the directional variant is ignored. VALUE_TYPE_MANUAL_NUMBER_VALUE
                // ("ManualNumberParameter") is a different string and is not listed, so it still
                // returns false.
                case VALUE_TYPE_DIRECTIONAL_MANUAL_NUMBER_VALUE:
                case VALUE_TYPE_POINT_ARRAY_VALUE:
                // PointOfTimeValue is listed here, but VALUE_TYPE_TIME_SCHEDULE_VALUE and
                // VALUE_TYPE_DATE_TIME_VALUE are not. Those two stay handled even though their
                // names also relate to time.
                case VALUE_TYPE_POINT_OF_TIME_VALUE:
                // Both relation kinds are listed, the single RelationValue and the
                // RelationArrayValue.
                case VALUE_TYPE_RELATION_VALUE:
                case VALUE_TYPE_RELATION_ARRAY_VALUE:
                    return true;
                // Every other string returns false. This includes unknown type names, the empty
                // string and null, so a new value type is treated as handled unless it is added
                // above.
                default:
                    return false;
            }
        }

        #endregion // Public
    }
}
