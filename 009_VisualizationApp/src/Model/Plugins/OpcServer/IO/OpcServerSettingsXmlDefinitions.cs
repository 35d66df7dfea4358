/*
 * Names the XML elements of the OPC server settings file: a versioned root with a static nodes
 * section of StaticNode entries.
 */
namespace Visualization.App.Model.Plugins.OpcServer.IO
{
    internal static class OpcServerSettingsXmlDefinitions
    {
        /// <summary>
        /// Format version of this layout; change it together with any element renamed below.
        /// </summary>
        public const int STATIC_NODE_CONFIGURATION_XML_VERSION = 1;

        public const string ROOT_ELEMENT_NAME = "OpcServerConfiguration";
        public const string VERSION_ELEMENT_NAME = "Version";

        public const string STATIC_NODES_CONFIGURATION_ELEMENT_NAME = "StaticNodesConfiguration";
        
        public static class NodeElement
        {
            public const string ELEMENT_NAME = "StaticNode";
            /// <summary>
            /// Same string as the schema file's Position element, held in a separate constant.
            /// </summary>
            public const string POSITION_ELEMENT_NAME = "Position";
            public const string CAPTION_ELEMENT_NAME = "Caption";
            public const string ASSIGNED_ID_ELEMENT_NAME = "AssignedId";
            public const string INSTRUMENT_RANGE_MIN_ELEMENT_NAME = "InstrumentRangeMin";
            public const string INSTRUMENT_RANGE_MAX_ELEMENT_NAME = "InstrumentRangeMax";
            public const string UNIT_ELEMENT_NAME = "Unit";
        }
    }
}
