/*
 * Turns value descriptors into OPC UA nodes under a given parent and also builds static mirror
 * nodes. CreateOpcNode derives a sanitized node name from the descriptor's caption text, or from
 * its Id when that text is blank. Grouping entries become object or folder nodes; every other
 * descriptor is dispatched by its runtime type to a typed variable-node creator. Each node that is
 * created then gets its display name, description, an OpcNodeMetaInfo tag and read-only write
 * access. Language lookups always pass the connection cache key given to the constructor.
 * GetCustomDataTypeNodes is static and supplies the custom data type nodes that
 * NodeManager.CreateNodes yields ahead of its root node.
 */
using Common.Util;

using Communication.Common.Api.Requests.Components;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Plugin;

using Opc.UaFx;

using Plugin.OPC.Server.Configuration;
using Plugin.OPC.Server.DataTypes;
using Plugin.OPC.Server.Util;

using System;
using System.Collections.Generic;

using ConnectionCacheKey = Communication.Common.Caching.ConnectionCacheKey;
using DataTypes = Plugin.OPC.Server.DataTypes;
using ValueMode = Plugin.OPC.Server.DataTypes.ValueMode;

namespace Plugin.OPC.Server.Nodes
{
    /// <summary>
    /// Factory class for creating OPC nodes from value descriptors and vice versa.
    /// </summary>
    internal class OpcNodeFactory
    {
        /// <summary>
        /// Converts DayOfWeek values into the names of the per-day child nodes of time schedule
        /// folders.
        /// </summary>
        private readonly IValueConversionUtil _ValueConversionUtil;
        /// <summary>
        /// Resolves caption, info and unit text ids for node names, display names, descriptions and
        /// engineering units.
        /// </summary>
        private readonly ILanguageFileResolver _LanguageFile;
        /// <summary>
        /// Passed with every language file lookup so texts are resolved for this connection.
        /// </summary>
        private readonly ConnectionCacheKey _CacheKey;

        /// <summary>
        /// Constructor for <see cref="OpcNodeFactory"/>
        /// </summary>
        /// <param name="languageFile">Resolver for language file strings. Must not be <see langword="null"/>.</param>
        /// <param name="cacheKey">The connection cache key.</param>
        /// <param name="valueConversionUtil">The value conversion utility used to convert values to their string representation. Must not be <see langword="null"/>.</param>
        public OpcNodeFactory(ILanguageFileResolver languageFile, ConnectionCacheKey cacheKey, IValueConversionUtil valueConversionUtil)
        {
            _LanguageFile = languageFile ?? throw new ArgumentNullException(nameof(languageFile));
            _ValueConversionUtil = valueConversionUtil ?? throw new ArgumentNullException(nameof(valueConversionUtil));

            // The cache key is stored without any check, unlike the two reference arguments above.
            _CacheKey = cacheKey;
        }

        /// <summary>
        /// Lazy iterator that builds new node instances on every enumeration, so two enumerations
        /// never share node objects.
        /// </summary>
        public static IEnumerable<IOpcNode> GetCustomDataTypeNodes()
        {
            yield return new OpcDataTypeNode<DataTypes.ModuleConfiguration>();
            yield return new OpcDataTypeNode<ValueMode>();
            yield return new OpcDataTypeNode<Digital>();
            yield return new OpcDataTypeNode<TimeScheduleFrame>();
            yield return new OpcDataTypeNode<DayTimeSchedule>();
            yield return new OpcDataTypeNode<PointOfTime>();
            yield return new OpcDataTypeNode<ErrorGroup>();
            yield return new OpcDataTypeNode<ErrorSeverity>();
            yield return new OpcDataTypeNode<Error>();
            yield return new OpcDataTypeNode<ErrorLogEventFlags>();

            yield return new OpcDataTypeNode<EventTypes.ErrorLogEventNode>();
            yield return new OpcDataTypeNode<MachineEventCode>();
            yield return new OpcDataTypeNode<EventTypes.MachineEventNode>();
        }

        /// <summary>
        /// Creates an <see cref="IOpcNode"/> from the given <see cref="IValueDescriptor"/>.
        /// The parent node will automatically set if <paramref name="parent"/> is not <see langword="null"/>.
        /// </summary>
        /// <param name="descriptor">The value descriptor.</param>
        /// <param name="parent">The parent node.</param>
        /// <returns>OPC node.</returns>
        public IOpcNode CreateOpcNode(IValueDescriptor descriptor, IOpcNode parent)
        {
            // This is the browse name; the display name may be set later from the caption text in
            // SetCommonNodeProperties.
            string machineNeutralNodeName = GetNodeName(descriptor);

            IOpcNode? opcNode;
            if (descriptor.ValueCategory == ValueCategory.GroupingEntry)
            {
                IOpcNode opcFolderNode;
                // Component descriptors become object nodes and all other grouping entries become
                // plain folders; either way, children are attached later by the caller.
                if (descriptor is Component)
                {
                    opcFolderNode = new OpcObjectNode(parent, machineNeutralNodeName);
                }
                else
                {
                    opcFolderNode = new OpcFolderNode(parent, machineNeutralNodeName);
                }

                opcNode = opcFolderNode;
            }
            else
            {
                // Returns null for descriptor types that CreateOpcValueNode does not handle.
                opcNode = CreateOpcValueNode(parent, machineNeutralNodeName, descriptor);
            }

            // When no node was created, nothing is tagged and null is passed back to the caller.
            if (opcNode != null)
            {
                SetCommonNodeProperties(opcNode, descriptor);
            }

            return opcNode;
        }

        /// <summary>
        /// Creates a number of static nodes as copies of a component's values.
        /// Nodes are to be used as a customer-defined mapping of values in order to make referencing them easier.
        /// </summary>
        /// <param name="rootNodeName">The root node name. May not be <see langword="null"/> or empty.</param>
        /// <param name="subNodePrefix">The name prefix of the child nodes to be created. Node names will be appended by an increasing number based on the given amount.</param>
        /// <param name="amount">The number of child nodes to be added to the root node. Must be greater than 0.</param>
        /// <param name="parent">The parent node of the given root node. Must not be <see langword="null"/>.</param>
        /// <returns>The root node containing the newly created static child nodes.</returns>
        /// <exception cref="ArgumentException">If parameter <paramref name="rootNodeName"/> is <see langword="null"/> or empty.</exception>
        /// <exception cref="ArgumentOutOfRangeException">If parameter <paramref name="amount"/> is not greater than 0.</exception>
        /// <exception cref="ArgumentNullException">If parameter <paramref name="parent"/> is <see langword="null"/>.</exception>
        public IOpcNode CreateStaticNodes(string rootNodeName, string subNodePrefix, int amount, IOpcNode parent)
        {
            // The checks run in this order, and nothing is created until all four pass.
            if (string.IsNullOrEmpty(rootNodeName))
            {
                throw new ArgumentException("Empty root node name is not allowed.", nameof(rootNodeName));
            }

            if (string.IsNullOrEmpty(subNodePrefix))
            {
                throw new ArgumentException("Empty sub node prefix is not allowed.", nameof(subNodePrefix));
            }

            if (amount < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(amount), "Only values greater 0 are allowed!");
            }

            if (parent == null)
            {
                throw new ArgumentNullException(nameof(parent));
            }

            // The container folder is read-only, just like its mirrored children.
            OpcFolderNode rootNode = new OpcFolderNode(parent, rootNodeName)
            {
                WriteAccess = OpcAttributeWriteAccess.None,
                UserWriteAccess = OpcAttributeWriteAccess.None
            };

            // Mirror mode
            for (int i = 1; i <= amount; ++i)
            {
                // Names are the prefix plus a 1-based index. For example, prefix "Value" with
                // amount 3 gives Value1, Value2 and Value3 at positions 1, 2 and 3.
                string nodeName = subNodePrefix + i;
                // Passing rootNode as parent attaches the node, so no local list is kept. The
                // StaticOpcNodeMetaInfo tag is required because OpcStaticMappedValueNode.Reset and
                // ApplyAssignment cast Tag to that type.
                OpcStaticMappedValueNode node = new OpcStaticMappedValueNode(rootNode, nodeName, i)
                {
                    WriteAccess = OpcAttributeWriteAccess.None,
                    UserWriteAccess = OpcAttributeWriteAccess.None,
                    Tag = new StaticOpcNodeMetaInfo()
                };

                // because by default nodes are not being updated it when first accessed
                node.Status.Update(OpcStatusCode.BadOutOfService);
            }

            // The folder is returned detached from the node manager; the caller still has to
            // register it.
            return rootNode;
        }

        /// <summary>
        /// Uses the caption text when it is non-blank and falls back to the descriptor Id
        /// otherwise. Both paths go through PathUtil.FixInvalidCharacters with the same arguments,
        /// and the result is trimmed afterwards.
        /// </summary>
        private string GetNodeName(IValueDescriptor descriptor)
        {
            string nodeName = _LanguageFile.GetString(descriptor.CaptionTextId, connectionKey: _CacheKey);
            if (string.IsNullOrWhiteSpace(nodeName))
            {
                nodeName = PathUtil.FixInvalidCharacters(descriptor.Id, false, 50);
            }
            else
            {
                nodeName = PathUtil.FixInvalidCharacters(nodeName, false, 50);
            }

            return nodeName.Trim();
        }

        /// <summary>
        /// Display name and description are only overwritten when the resolved text is non-empty;
        /// otherwise the node keeps the defaults from its construction name.
        /// </summary>
        private void SetCommonNodeProperties(IOpcNode node, IValueDescriptor descriptor)
        {
            string nodeDisplayName = string.Empty;
            if (descriptor.CaptionTextId != null)
            {
                nodeDisplayName = _LanguageFile.GetString(descriptor.CaptionTextId, connectionKey: _CacheKey);
            }

            if (!string.IsNullOrEmpty(nodeDisplayName))
            {
                node.DisplayName = nodeDisplayName;
            }

            string nodeDescription = string.Empty;
            if (descriptor.InfoTextId != null)
            {
                nodeDescription = _LanguageFile.GetString(descriptor.InfoTextId, connectionKey: _CacheKey);
            }

            if (!string.IsNullOrEmpty(nodeDescription))
            {
                node.Description = nodeDescription;
            }

            // This replaces any tag set during creation. NodeManager.IsNodeAccessible reads its
            // IsVisible, which is true by default, and OpcStaticMappedValueNode.ApplyAssignment
            // reads its ValueDescriptor. For time schedule folders only the folder gets this tag;
            // its per-day children keep their OpcNodeMetaInfoTimeSchedule tags.
            node.Tag = new OpcNodeMetaInfo(descriptor);
            // Only the node passed in is made read-only; children such as time schedule day nodes
            // are not touched here.
            node.WriteAccess = OpcAttributeWriteAccess.None;
            node.UserWriteAccess = OpcAttributeWriteAccess.None;
        }

        private IOpcNode? CreateOpcValueNode(IOpcNode parent, string name, IValueDescriptor descriptor)
        {
            // Switch arms are tested top to bottom and the first matching type pattern wins. A
            // more derived descriptor type must therefore stay above its base type, or it would
            // get the base type's node. Unmatched types yield null.
            return descriptor switch
            {
                IntValueDescriptor iv => CreateIntegerValueNode(parent, name, iv),  // Analog integer (or word) value
                FloatValueDescriptor f => CreateFloatValueNode(parent, name, f),    // Analog floating point value
                AnalogOutputValueDescriptor aoutD => CreateAnalogOutputValueNode(parent, name, aoutD),    // Analog output value
                ManualOperationValueDescriptor mv => CreateDigitalValueNode(parent, name, mv),  // Manual value
                DigitalValueDescriptor dv => CreateDigitalValueNode(parent, name, dv),  // Digital value
                BooleanValueDescriptor bv => CreateBooleanValueNode(parent, name, bv),  // Boolean value
                ModuleConfigurationValueDescriptor mc => CreateModuleConfigurationValueNode(parent, name, mc),  // Module configuration value
                StringSelectionValueDescriptor ssv => CreateStringSelectionValueNode(parent, name, ssv), // String selection value
                StringValueDescriptor sv => CreateStringValueNode(parent, name, sv),    // String value
                TimeScheduleValueDescriptor ts => CreateTimeScheduleValueNode(parent, name, ts), // Time schedule value
                PointOfTimeValueDescriptor pot => CreatePointOfTimeValueNode(parent, name, pot),  // Point of time value

                IntStringPairValueDescriptor ispv => CreateStringValueNode(parent, name, ispv),  // Int/String pair as string
                DateTimeValueDescriptor dtv => CreateDateTimeValueNode(parent, name, dtv),  // DateTime value (used for alarms)

                _ => null
            };
        }

        /// <summary>
        /// Integer values are stored as long, with the engineering unit taken from the descriptor's
        /// unit text and unit id.
        /// </summary>
        private IOpcNode CreateIntegerValueNode(IOpcNode parent, in string name, IntValueDescriptor intValueDescriptor)
        {
            return new OpcAnalogItemNode<long>(parent, name)
            {
                DataType = OpcDataType.Integer,
                EngineeringUnit = GetEngineeringUnit(intValueDescriptor)
            };
        }

        /// <summary>
        /// The number of decimals from the descriptor becomes the node's value precision.
        /// </summary>
        private IOpcNode CreateFloatValueNode(IOpcNode parent, in string name, FloatValueDescriptor floatValueDescriptor)
        {
            return new OpcAnalogItemNode<float>(parent, name)
            {
                DataType = OpcDataType.Float,
                EngineeringUnit = GetEngineeringUnit(floatValueDescriptor),
                ValuePrecision = floatValueDescriptor.Decimals
            };
        }

        /// <summary>
        /// Analog outputs are exposed like integer values: long storage with an engineering unit.
        /// </summary>
        private IOpcNode CreateAnalogOutputValueNode(IOpcNode parent, in string name, AnalogOutputValueDescriptor analogOutputValueDescriptor)
        {
            return new OpcAnalogItemNode<long>(parent, name)
            {
                DataType = OpcDataType.Integer,
                EngineeringUnit = GetEngineeringUnit(analogOutputValueDescriptor),
            };
        }

        private IOpcNode CreateBooleanValueNode(IOpcNode parent, in string name, BooleanValueDescriptor booleanValueDescriptor)
        {
            return new OpcDataVariableNode<bool>(parent, name) { DataType = OpcDataType.Boolean };
        }

        /// <summary>
        /// Digital values use the custom Digital structure, which is registered in
        /// GetCustomDataTypeNodes, and are typed as ExtensionObject.
        /// </summary>
        private IOpcNode CreateDigitalValueNode(IOpcNode parent, in string name, DigitalValueDescriptor digitalValueDescriptor)
        {
            return new OpcDataVariableNode<Digital>(parent, name) { DataType = OpcDataType.ExtensionObject };
        }

        /// <summary>
        /// Manual operation values produce the same Digital node as digital values; the descriptor
        /// itself is not inspected.
        /// </summary>
        private IOpcNode CreateDigitalValueNode(IOpcNode parent, in string name, ManualOperationValueDescriptor manualOperationValueDescriptor)
        {
            return new OpcDataVariableNode<Digital>(parent, name) { DataType = OpcDataType.ExtensionObject };
        }

        /// <summary>
        /// Typed as ExtensionObject and backed by the ModuleConfiguration data type registered in
        /// GetCustomDataTypeNodes.
        /// </summary>
        private IOpcNode CreateModuleConfigurationValueNode(IOpcNode parent, in string name, ModuleConfigurationValueDescriptor moduleConfigurationValueDescriptor)
        {
            return new OpcDataVariableNode<DataTypes.ModuleConfiguration>(parent, name) { DataType = OpcDataType.ExtensionObject };
        }

        /// <summary>
        /// String selections, plain strings and int/string pairs all map to a string-backed node
        /// typed as LocalizedText.
        /// </summary>
        private IOpcNode CreateStringSelectionValueNode(IOpcNode parent, in string name, StringSelectionValueDescriptor stringSelectionValueDescriptor)
        {
            return new OpcDataVariableNode<string>(parent, name) { DataType = OpcDataType.LocalizedText };
        }

        private IOpcNode CreateStringValueNode(IOpcNode parent, in string name, StringValueDescriptor stringValueDescriptor)
        {
            return new OpcDataVariableNode<string>(parent, name) { DataType = OpcDataType.LocalizedText };
        }

        private IOpcNode CreateStringValueNode(IOpcNode parent, in string name, IntStringPairValueDescriptor intStringPairValueDescriptor)
        {
            return new OpcDataVariableNode<string>(parent, name) { DataType = OpcDataType.LocalizedText };
        }

        private IOpcNode CreateDateTimeValueNode(IOpcNode parent, in string name, DateTimeValueDescriptor dateTimeValueDescriptor)
        {
            return new OpcDataVariableNode<DateTime>(parent, name) { DataType = OpcDataType.DateTime };
        }

        /// <summary>
        /// Represents a time schedule as a folder with one ExtensionObject child per day. The
        /// children are attached through their constructor, so the local node variable is not used
        /// further.
        /// </summary>
        private IOpcNode CreateTimeScheduleValueNode(IOpcNode parent, in string name, TimeScheduleValueDescriptor timeScheduleValueDescriptor)
        {
            OpcFolderNode folderNode = new OpcFolderNode(parent, name);

            // Legacy descriptors get one child per configured time window. Each child is tagged
            // with the window's own descriptor and its day.
            if (timeScheduleValueDescriptor is TimeScheduleValueDescriptorLegacy tsLegacy)
            {
                foreach (var timeScheduleWindow in tsLegacy.TimeWindows)
                {
                    // The child is named after the window's day, converted to text by the value
                    // conversion utility.
                    string dayName = _ValueConversionUtil.ToString(timeScheduleWindow.Day);
                    OpcDataVariableNode<DataTypes.DayTimeSchedule> node = new OpcDataVariableNode<DataTypes.DayTimeSchedule>(folderNode, dayName)
                    {
                        Tag = new OpcNodeMetaInfoTimeSchedule(tsLegacy.GetTimeWindowAsDescriptor(timeScheduleWindow), timeScheduleWindow.Day),
                        DataType = OpcDataType.ExtensionObject
                    };
                }
            }
            else
            {
                // Other descriptors get a child for each day, enumerated starting with Monday. All
                // of these children share the same descriptor and differ only in TargetDay.
                foreach (DayOfWeek day in EnumExtensions.GetEnumValuesStartingWith(DayOfWeek.Monday))
                {
                    string dayName = _ValueConversionUtil.ToString(day);
                    OpcDataVariableNode<DataTypes.DayTimeSchedule> node = new OpcDataVariableNode<DataTypes.DayTimeSchedule>(folderNode, dayName)
                    {
                        Tag = new OpcNodeMetaInfoTimeSchedule(timeScheduleValueDescriptor, day),
                        DataType = OpcDataType.ExtensionObject
                    };
                }
            }

            return folderNode;
        }

        private IOpcNode CreatePointOfTimeValueNode(IOpcNode parent, in string name, PointOfTimeValueDescriptor pointOfTimeValueDescriptor)
        {
            return new OpcDataVariableNode<PointOfTime>(parent, name) { DataType = OpcDataType.ExtensionObject };
        }

        /// <summary>
        /// Returns null when the descriptor or its unit text id is null. A unit text that resolves
        /// to null becomes an empty string.
        /// </summary>
        private OpcEngineeringUnitInfo? GetEngineeringUnit(IValueDescriptor? valueDescriptor)
        {
            if (valueDescriptor?.UnitTextId == null)
            {
                return null;
            }

            ITextId? engineeringUnitTextId = valueDescriptor.UnitTextId;
            string engineeringUnitString = _LanguageFile.GetString(engineeringUnitTextId, connectionKey: _CacheKey) ?? string.Empty;

            // A negative id means the descriptor has no valid unit id. For example, UnitId -1
            // produces a unit carrying only the text, while any id of 0 or more is passed together
            // with the text.
            int engineeringUnitId = valueDescriptor.UnitId;

            // value description doesn't provide a valid id for the engineering unit
            if (engineeringUnitId < 0)
            {
                return new OpcEngineeringUnitInfo(engineeringUnitString);
            }
            else
            {
                return new OpcEngineeringUnitInfo(engineeringUnitId, engineeringUnitString);
            }
        }
    }
}
