/*
 * Collects the outcome of applying a static-node mapping. Each entry is recorded with one status,
 * and the report methods read the entries back grouped by status. All access to the shared list
 * goes through one lock, so entries may be added from several threads while a report is being
 * built. ToShortString gives counts plus the duplicate positions, and ToString lists every entry
 * under its status.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Plugin.OPC.Server.Configuration
{
  /// <summary>
  /// The encapsulated result of a reconfiguration operation. Depending on the scope (static nodes config; actual nodes config),
  /// the feedback is more or less useful.
  /// </summary>
  internal class StaticNodeConfigurationResult
  {
    public StaticNodeConfigurationResult()
    {
      _ConfigEntries = new List<(StaticNodeConfigurationEntry, ConfigStatus)>();
      _ConfigEntriesLock = new object();
    }

    /// <summary>
    /// Entries are not checked for duplicates, so adding the same entry twice counts it twice.
    /// </summary>
    public void AddStaticConfigEntry(StaticNodeConfigurationEntry entry, ConfigStatus status)
    {
      lock (_ConfigEntriesLock)
      {
        _ConfigEntries.Add((entry, status));
      }
    }

    /// <summary>
    /// Returns a new list copied under the lock, in insertion order, so callers can enumerate it
    /// while others keep adding.
    /// </summary>
    public IReadOnlyList<StaticNodeConfigurationEntry> GetStaticConfigEntries(ConfigStatus filter)
    {
      lock (_ConfigEntriesLock)
      {
        return _ConfigEntries.Where(x => x.configStatus == filter).Select(x => x.entry).ToList();
      }
    }

    public string ToShortString()
    {
      var builder = new StringBuilder();
      var appliedEntries = GetStaticConfigEntries(ConfigStatus.Applied);
      var entriesNotFound = GetStaticConfigEntries(ConfigStatus.NotFound);
      var duplicatePositions = GetStaticConfigEntries(ConfigStatus.DuplicatePosition);
      var invalidEntries = GetStaticConfigEntries(ConfigStatus.Invalid);
      builder.Append("Success: ");
      builder.AppendLine(appliedEntries.Count.ToString());
      builder.Append("Not found: ");
      builder.AppendLine(entriesNotFound.Count.ToString());
      builder.Append("Positions assigned multiple times (actual positions): ");
      // Prints the position of each duplicate entry followed by a comma; for example, duplicates
      // at positions 4 and 9 give "4, 9, ". With no duplicates, nothing follows the label on that
      // line.
      foreach (StaticNodeConfigurationEntry entry in duplicatePositions)
      {
        builder.Append(entry.AssignedPosition);
        builder.Append(", ");
      }
      builder.AppendLine();

      // The last line has no line break at its end.
      builder.Append("Invalid: ");
      builder.Append(invalidEntries.Count);
      return builder.ToString();
    }

    /// <summary>
    /// Covers the same four groups as ToShortString, but writes every entry with its own ToString,
    /// one per line.
    /// </summary>
    public override string ToString()
    {
      var builder = new StringBuilder();
      var appliedEntries = GetStaticConfigEntries(ConfigStatus.Applied);
      var entriesNotFound = GetStaticConfigEntries(ConfigStatus.NotFound);
      var duplicatePositions = GetStaticConfigEntries(ConfigStatus.DuplicatePosition);
      var invalidEntries = GetStaticConfigEntries(ConfigStatus.Invalid);

      builder.Append("Applied: ");
      builder.AppendLine(appliedEntries.Count.ToString());
      foreach (StaticNodeConfigurationEntry entry in appliedEntries)
      {
        builder.Append(" - ");
        builder.AppendLine(entry.ToString());
      }

      builder.Append("Not Found: ");
      builder.AppendLine(entriesNotFound.Count.ToString());
      foreach (StaticNodeConfigurationEntry entry in entriesNotFound)
      {
        builder.Append(" - ");
        builder.AppendLine(entry.ToString());
      }

      builder.Append("Duplicate positions: ");
      builder.AppendLine(duplicatePositions.Count.ToString());
      foreach (StaticNodeConfigurationEntry entry in duplicatePositions)
      {
        builder.Append(" - ");
        builder.AppendLine(entry.ToString());
      }

      builder.Append("Invalid: ");
      builder.AppendLine(invalidEntries.Count.ToString());
      foreach (StaticNodeConfigurationEntry entry in invalidEntries)
      {
        builder.Append(" - ");
        builder.AppendLine(entry.ToString());
      }
      return builder.ToString();
    }

    /// <summary>
    /// Each entry is stored with exactly one status, and the filters match on the tuple's status
    /// member.
    /// </summary>
    private readonly List<(StaticNodeConfigurationEntry entry, ConfigStatus configStatus)> _ConfigEntries;
    private readonly object _ConfigEntriesLock;

    /// <summary>
    /// Nested inside the result type, so callers refer to it as
    /// StaticNodeConfigurationResult.ConfigStatus.
    /// </summary>
    internal enum ConfigStatus
    {
      Applied,
      NotFound,
      DuplicatePosition,
      Invalid
    }
  }
}
