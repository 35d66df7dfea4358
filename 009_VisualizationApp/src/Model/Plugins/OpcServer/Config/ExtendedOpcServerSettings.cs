/*
 * Wraps the list of static node settings and converts it into the server plugin's
 * StaticNodesConfiguration.
 */
using System.Collections.Generic;
using Plugin.OPC.Server.Configuration;

namespace Visualization.App.Model.Plugins.OpcServer.Config
{
    internal class ExtendedOpcServerSettings
    {
        public IReadOnlyList<StaticNodeConfiguration> StaticNodeConfigurations { get; }

        /// <summary>
        /// A null list becomes an empty one, so StaticNodeConfigurations is never null.
        /// </summary>
        public ExtendedOpcServerSettings(IReadOnlyList<StaticNodeConfiguration> staticNodeConfigurations)
        {
            StaticNodeConfigurations = staticNodeConfigurations ?? new List<StaticNodeConfiguration>(0);
        }

        /// <summary>
        /// Returns null, not an empty object, when there are no entries at all. Nodes with a blank
        /// AssignedId are dropped, so a list made only of such nodes gives an empty, non-null
        /// result. Caption and Unit are not carried over, and the ranges narrow from double to
        /// float: 0.1 becomes the nearest float, 0.100000001.
        /// </summary>
        public StaticNodesConfiguration ToStaticNodesConfigurationDto()
        {
            var staticNodeConfigurations = StaticNodeConfigurations;
            var hasAnyEntry = staticNodeConfigurations != null && staticNodeConfigurations.Count > 0;
            if (!hasAnyEntry)
            {
                return null;
            }

            var config = new StaticNodesConfiguration();
            foreach (var staticNodeConfiguration in staticNodeConfigurations)
            {
                var assignedId = staticNodeConfiguration.AssignedId;
                if (string.IsNullOrWhiteSpace(assignedId))
                {
                    continue;
                }

                var position = staticNodeConfiguration.Position;
                var rangeMin = System.Convert.ToSingle(staticNodeConfiguration.InstrumentRangeMin);
                var rangeMax = System.Convert.ToSingle(staticNodeConfiguration.InstrumentRangeMax);
                
                var configurationEntry = new StaticNodeConfigurationEntry(position, assignedId, rangeMin, rangeMax);
                config.AddNodeConfiguration(configurationEntry);
            }

            return config;
        }
    }
}
