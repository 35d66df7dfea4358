/*
 * A lock-guarded list of mapping entries for one connection's static value slots, plus a check of
 * which value descriptors may be mapped. Reads return copies, and Clone builds an independent
 * configuration from such a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Values;

namespace Plugin.OPC.Server.Configuration
{
  public class StaticNodesConfiguration : ICloneable
  {
    public StaticNodesConfiguration()
    {
      _NodesConfigurationsLock = new object();
      // The initial capacity matches the 30 reserved values per connection. More entries still
      // fit, because nothing here limits the count.
      _NodesConfigurations = new List<StaticNodeConfigurationEntry>(IOpcServerPlugin.STATIC_RESERVED_VALUES_PER_CONNECTION);
    }

    public IReadOnlyList<StaticNodeConfigurationEntry> GetNodesConfigurations()
    {
      lock (_NodesConfigurationsLock)
      {
        // The copy is taken under the lock, so callers never see the live list.
        return _NodesConfigurations.ToList();
      }
    }

    public void AddNodeConfiguration(StaticNodeConfigurationEntry entry)
    {
      lock (_NodesConfigurationsLock)
      {
        _NodesConfigurations.Add(entry);
      }
    }

    /// <summary>
    /// Null and any unlisted descriptor type give false. Only the digital, boolean and manual
    /// operation kinds and the float, integer and analog output kinds pass.
    /// </summary>
    public static bool IsCompatible(IValueDescriptor valueDescriptor)
    {
      if (valueDescriptor is null)
      {
        return false;
      }

      switch (valueDescriptor.DescriptorType)
      {
        case DescriptorType.Digital:
        case DescriptorType.Boolean:
        case DescriptorType.ManualOperation:
        case DescriptorType.FloatValue:
        case DescriptorType.IntValue:
        case DescriptorType.AnalogOutput:
          return true;
        default:
          return false;
      }
    }

    #region ICloneable

    object ICloneable.Clone()
    {
      return Clone();
    }

    public StaticNodesConfiguration Clone()
    {
      var configs = GetNodesConfigurations();
      var clone = new StaticNodesConfiguration();
      // Entries are structs, so re-adding them copies each value, and later additions to either
      // configuration do not affect the other.
      foreach (var config in configs)
      {
        clone.AddNodeConfiguration(config);
      }
      return clone;
    }

    #endregion

    private readonly object _NodesConfigurationsLock;
    private readonly List<StaticNodeConfigurationEntry> _NodesConfigurations;
  }
}
