/*
 * One mapping line: which slot position gets which value id, plus the instrument range minimum and
 * maximum. It is an immutable value with equality over all four fields.
 */
using System;

namespace Plugin.OPC.Server.Configuration
{
  public readonly struct StaticNodeConfigurationEntry : IEquatable<StaticNodeConfigurationEntry>
  {
    public int AssignedPosition { get; }
    public string AssignedValueId { get; }

    public float InstrumentRangeMin { get; }

    public float InstrumentRangeMax { get; }

    public StaticNodeConfigurationEntry(int assignedPosition, string assignedValueId, float instrumentRangeMin, float instrumentRangeMax)
    {
      AssignedPosition = assignedPosition;
      AssignedValueId = assignedValueId;
      InstrumentRangeMin = instrumentRangeMin;
      InstrumentRangeMax = instrumentRangeMax;
    }

    public override string ToString()
    {
      // The doubled braces produce literal braces, giving for example "{ AssignedPosition=3;
      // AssignedValueId=...; InstrumentRangeMin=...; InstrumentRangeMax=... }".
      return $"{{ {nameof(AssignedPosition)}={AssignedPosition}; " +
             $"{nameof(AssignedValueId)}={AssignedValueId}; " +
             $"{nameof(InstrumentRangeMin)}={InstrumentRangeMin}; " +
             $"{nameof(InstrumentRangeMax)}={InstrumentRangeMax} }}";
    }

    public bool Equals(StaticNodeConfigurationEntry other)
    {
      // The floats are compared with Equals, so two NaN range values count as equal, which ==
      // would not do.
      return AssignedPosition == other.AssignedPosition 
             && AssignedValueId == other.AssignedValueId 
             && InstrumentRangeMin.Equals(other.InstrumentRangeMin) 
             && InstrumentRangeMax.Equals(other.InstrumentRangeMax);
    }

    public override bool Equals(object obj)
    {
      return obj is StaticNodeConfigurationEntry other && Equals(other);
    }

    public override int GetHashCode()
    {
      // Hashes only the position and value id. This stays consistent with Equals, since equal
      // entries share these two fields, and entries that differ only in range just land in the
      // same bucket.
      return HashCode.Combine(AssignedPosition, AssignedValueId);
    }

    public static bool operator ==(StaticNodeConfigurationEntry left, StaticNodeConfigurationEntry right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(StaticNodeConfigurationEntry left, StaticNodeConfigurationEntry right)
    {
      return !left.Equals(right);
    }
  }
}
