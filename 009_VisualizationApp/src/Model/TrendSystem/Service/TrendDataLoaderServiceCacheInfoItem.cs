/*
 * Accumulates, per source, the value ids subscribed since the last data retrieval, and remembers
 * the time range already handed out. Writers add ids with AddNewSubscribedValueIds, a reader
 * drains them all at once with TryGetNewSubscribedValueIds, and Reset drops both the pending ids
 * and the range. Every access to the pending-id map goes through one lock, so adding and draining
 * may run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Common.Data;

namespace Visualization.App.Model.TrendSystem.Service
{
	/// <summary>
	///     Holds information about the data source's loading progress (source = the connected system, e.g. OPC UA or EDS).
	/// </summary>
	internal class TrendDataLoaderServiceCacheInfoItem
	{
		/// <summary>
		/// Pending ids keyed by source id. No list holds duplicates, because adds skip ids that are
		/// already present. The map is emptied on every successful drain.
		/// </summary>
		private readonly Dictionary<string, List<string>> _NewlySubscribedIds = new Dictionary<string, List<string>>(1);


		private readonly Object _Lock = new Object();


		/// <summary> Get/Set the already provided range </summary>
		public TimeStampRange AlreadyProvidedRange { get; set; } = TimeStampRange.NULL_RANGE;


		/// <summary> Add new subscribed value Ids that were added to the Service after the last data retrieval. </summary>
		/// <param name="sourceId">The source Id.</param>
		/// <param name="valueIds">Value Ids to add.</param>
		public void AddNewSubscribedValueIds(String sourceId, IReadOnlyList<String> valueIds)
		{
			// An empty batch never creates an entry, so an entry always holds at least one pending
			// id.
			if (valueIds.Count == 0) {
				return;
			}
			lock (_Lock) {
				if (_NewlySubscribedIds.TryGetValue(sourceId, out var list)) {
					foreach (var valueId in valueIds) {
						if (!list.Contains(valueId)) { list.Add(valueId); }
					}
				}
				else {
					// Distinct drops repeats within a source's first batch, e.g. [a, a, b] is
					// stored as [a, b].
					_NewlySubscribedIds.Add(sourceId, valueIds.Distinct().ToList());
				}
			}
		}


		/// <summary>
		///     Get the new subset of subscribed value Ids that were added to the Service after the
		///     last data retrieval.
		/// </summary>
		/// <param name="newSubscribed">
		///     The collection of newly subscribed value Ids. The key is the source id and the value is a
		///     collection of newly registered value Ids.
		/// </param>
		/// <returns>A value indicating whether new subscriptions occurred.</returns>
		public Boolean TryGetNewSubscribedValueIds([NotNullWhen(true)] out IReadOnlyDictionary<String, List<String>>? newSubscribed)
		{
			lock (_Lock) {
				if (_NewlySubscribedIds.Count > 0) {
					// The snapshot hands the existing List instances to the caller. Clear below
					// only empties the dictionary, so after the drain those lists belong to the
					// caller alone.
					newSubscribed = _NewlySubscribedIds.ToImmutableDictionary(keySelector: x => x.Key, elementSelector: x => x.Value);
					_NewlySubscribedIds.Clear();
					return true;
				}

				newSubscribed = null;
				return false;
			}
		}


		/// <summary>
		///     Clear the cache.
		/// </summary>
		public void Reset()
		{
			lock (_Lock) {
				_NewlySubscribedIds.Clear();
				AlreadyProvidedRange = TimeStampRange.NULL_RANGE;
			}
		}
	} // End class.
} // End namespace.
