using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Common.Caching;
using Common.Util;
using Logging;

namespace Communication.Common.Values
{
	/// <summary>
	/// Holds a value together with the latest readings of the values its limits and calculations
	/// depend on. Every stored reading is replaced only by one with the same or a newer timestamp.
	/// </summary>
	public class ValueAndDescriptor: ICloneable
	{
		private static readonly Dictionary<string, IValue> EMPTY_REFERENCED_VALUES_MAP = new Dictionary<string, IValue>(0);

		private static readonly IReadOnlyList<IValue> EMPTY_VALUE_LIST = new List<IValue>(0);

		private readonly bool _HasReferencedMinMax;

		private readonly bool _HasReferencedValues;

		/// <summary>
		/// Guards the referenced map; Value itself is assigned outside this lock in the
		/// single-value update path.
		/// </summary>
		private readonly object _ReferencedValuesMapLock = new object();

		private readonly Dictionary<string, IValue> _ReferencedValuesMap;


		public IValueDescriptor ValueDescriptor { get; }

		public IValue Value { get; private set; }

		public ConnectionCacheKey ConnectionCacheKey { get; }

		public bool HasLimits => this.HasStaticLimits || this.HasReferencedLimits;

		public bool HasStaticLimits => this.ValueDescriptor.HasStaticMinValue || this.ValueDescriptor.HasStaticMaxValue;

		public bool HasReferencedLimits => this.ValueDescriptor.HasReferencedMinValue || this.ValueDescriptor.HasReferencedMaxValue;

		public bool HasReferencedValues => _HasReferencedValues;


		public ValueAndDescriptor(IValueDescriptor valueDescriptor, ConnectionCacheKey cacheKey, IValue value = null)
		{
			ValueDescriptor = valueDescriptor ?? throw new ArgumentNullException(nameof(valueDescriptor));

			ConnectionCacheKey = cacheKey;

			// A default cache key is rejected because it identifies no connection.
			if(cacheKey == default(ConnectionCacheKey))
				throw new ArgumentException("Provide a valid cache key!", nameof(cacheKey));

			Value = value;

			IReadOnlyList<string> referencedValueIds = valueDescriptor.ReferencedValueIds;

			_HasReferencedValues = referencedValueIds.Count != 0;

			var minMaxIds = GetReferencedMinAndMaxIds(valueDescriptor).ToList();
			_HasReferencedMinMax = minMaxIds.Count != 0;

			if (_HasReferencedValues || _HasReferencedMinMax)
			{
				// The map is pre-seeded with every dependency id mapped to null, so a null entry
				// means not received yet and a missing key means not a dependency. An id appearing
				// in both lists simply ends up as a single key.
				var openIdList = referencedValueIds.Concat(minMaxIds).ToList();

				_ReferencedValuesMap = new Dictionary<string, IValue>(openIdList.Count);

				foreach (var key in openIdList)
				{
					_ReferencedValuesMap[key] = null;
				}
			}
			else
				_ReferencedValuesMap = EMPTY_REFERENCED_VALUES_MAP;
		}

		/// <summary>
		/// Returns true only when every referenced limit has a reading. A static or missing limit
		/// comes back as null even when the result is true.
		/// </summary>
		public bool TryGetReferencedLimits(out IValue minValue, out IValue maxValue)
		{
			if (!_HasReferencedMinMax)
			{
				minValue = null;
				maxValue = null;
				return false;
			}

			string minId, maxId;

			ValueDescriptor.GetReferencedMinMaxValueIds(out minId, out maxId);


			lock (_ReferencedValuesMapLock)
			{
				if (minId == null)
				{
					minValue = null;
				}
				else
				{
					if (this._ReferencedValuesMap.TryGetValue(minId, out IValue value))
					{
						minValue = value;
						if (minValue == null)
						{
							// Does not have a value yet
							maxValue = null;
							return false;
						}
					}
					else
					{
						// should not be possible as we detonate all values here, if this happens something went wrong while creating the value and its references
						minValue = null;
						maxValue = null;
						return false;
					}
				}

				if (maxId == null)
				{
					maxValue = null;
				}
				else
				{
					if (this._ReferencedValuesMap.TryGetValue(maxId, out IValue value))
					{
						maxValue = value;
						if (maxValue == null)
						{
							// Does not have a value yet
							return false;
						}
					}
					else
					{
						// should not be possible as we detonate all values here, if this happens something went wrong while creating the value and its references
						minValue = null;
						maxValue = null;
						return false;
					}
				}
			}

			return true;
		}


		public bool TryGetReferencedValues(out IReadOnlyList<IValue> referencedValues, bool doRequireAllValues = false)
		{
			// No dependencies counts as success with an empty list.
			if (!_HasReferencedValues)
			{
				referencedValues = EMPTY_VALUE_LIST;
				return true;
			}

			IReadOnlyList<string> referencedValueIds = ValueDescriptor.ReferencedValueIds;

			var values = new List<IValue>(referencedValueIds.Count);

			lock (_ReferencedValuesMapLock)
			{
				foreach (var valueId in referencedValueIds)
				{
					if (this._ReferencedValuesMap.TryGetValue(valueId, out IValue value))
					{
						// Without doRequireAllValues, unreceived entries are returned as nulls, so
						// the list stays aligned index by index with ReferencedValueIds.
						if (value == null)
						{
							// not all referenced values are available in the last updated value
							if (doRequireAllValues)
							{
								referencedValues = EMPTY_VALUE_LIST;
								return false;
							}
						}
						// add value anyways
						values.Add(value);
					}
					else
					{
						// Should not be possible as the map is preconfigured in the constructor
						Logging.Logger.Default().Fatal("Referenced value not configured in referenced values map!");
					}
				}
			}

			referencedValues = values;

			return true;
		}


		public bool TryGetReferencedValue(string valueId, out IValue referencedValue)
		{
			// Only ids from ReferencedValueIds are answered here, so a value with only referenced
			// limits always gets false.
			if(string.IsNullOrWhiteSpace(valueId) || !_HasReferencedValues)
			{
				referencedValue = null;
				return false;
			}

			lock (_ReferencedValuesMapLock)
			{
				if (this._ReferencedValuesMap.TryGetValue(valueId, out IValue value))
				{
					if (value == null)
					{
						referencedValue = null;
						return false;
					}
					else
					{
						referencedValue = value;
						return true;
					}
				}
				else
				{
					// Should not be possible as the map is preconfigured in the constructor
					Logging.Logger.Default().Fatal("Referenced value not configured in referenced values map!");
					referencedValue = null;
					return false;
				}
			}
		}

		/// <summary>
		/// Reset the stored values.
		/// </summary>
		public void ResetValues()
		{
			this.Value = null;

			if (!_HasReferencedValues && !_HasReferencedMinMax)
				return;

			lock (_ReferencedValuesMapLock)
			{
				// The keys are copied into a list first, because assigning into a dictionary while
				// enumerating its keys would throw. The keys stay so later updates are still
				// accepted.
				foreach (var key in _ReferencedValuesMap.Keys.ToList())
				{
					_ReferencedValuesMap[key] = null;
				}
			}
		}


		/// <summary>
		/// Update the stored value
		/// </summary>
		/// <param name="value">The value used to update the internal values.</param>
		/// <remarks>Don't directly call this method! Please use <see cref="ValueManager.UpdateValue(IValue)"/> as the implementation is subject to change rapidly.</remarks>
		public bool UpdateValue(in IValue value)
		{
			if (value == null)
				return false;

			// The own id is checked first; a value whose id matches its own dependency updates
			// only Value.
			if (this.ValueDescriptor.Id.Equals(value.Id, StringComparison.Ordinal))
			{
				// Equal timestamps replace the stored reading, so a repeated delivery wins; an
				// older one is dropped and false is returned.
				if (Value == null || Value.Timestamp <= value.Timestamp)
				{
					Value = value;
					return true;
				}

				return false;
			}


			if (!_HasReferencedValues && !_HasReferencedMinMax)
				return false;

			lock (_ReferencedValuesMapLock)
			{
				// Ids that are not dependencies are ignored and return false.
				if(_ReferencedValuesMap.TryGetValue(value.Id, out IValue storedValue))
				{
					if(storedValue == null || storedValue.Timestamp <= value.Timestamp)
					{
						_ReferencedValuesMap[value.Id] = value;
						return true;
					}

					return false;
				}
			}
			
			return false;
		}

		/// <summary>
		/// Update the stored values
		/// </summary>
		/// <param name="values">The values used to update the internal values.</param>
		/// <remarks>Don't directly call this method! Please use <see cref="ValueManager.UpdateValues(IReadOnlyList{IValue})"/> as the implementation is subject to change rapidly.</remarks>
		public bool UpdateValue(in IReadOnlyList<IValue> values)
		{
			if(values == null)
				return false;

			// True if at least one entry in the batch was stored.
			bool updated = false;

			if (_HasReferencedValues || _HasReferencedMinMax)
			{
				lock (_ReferencedValuesMapLock)
				{
					string ownKey = this.ValueDescriptor.Id;

					foreach (IValue value in values)
					{
						if (value == null)
							continue;

						string valueKey = value.Id;

						if (ownKey.Equals(valueKey, StringComparison.Ordinal))
						{
							if (Value == null || Value.Timestamp <= value.Timestamp)
							{
								Value = value;
								updated = true;
							}
						}
						else
						{
							if(_ReferencedValuesMap.TryGetValue(valueKey, out IValue storedValue))
							{
								if(storedValue == null || storedValue.Timestamp <= value.Timestamp)
								{
									_ReferencedValuesMap[valueKey] = value;
									updated = true;
								}
							}
						}
					}
				}
			}
			else
			{
				// With no dependencies, only entries with the own id matter, so no lock is taken.
				string ownKey = ValueDescriptor.Id;
				
				foreach (IValue value in values)
				{
					if(value == null)
						continue;

					if(ownKey.Equals(value.Id, StringComparison.Ordinal))
					{
						if(Value == null || Value.Timestamp <= value.Timestamp)
						{
							Value = value;
							updated = true;
						}
					}
				}
			}

			return updated;
		}

		/// <summary>
		/// Yields zero, one or two ids, minimum first when both exist.
		/// </summary>
		private static IEnumerable<string> GetReferencedMinAndMaxIds(IValueDescriptor descriptor)
		{
			descriptor.GetReferencedMinMaxValueIds(out string referencedMinId, out string referencedMaxId);

			IEnumerable<string> minMaxIds;

			if(referencedMinId == null && referencedMaxId == null)
				minMaxIds = Enumerable.Empty<string>();
			else if(referencedMinId != null && referencedMaxId != null)
				minMaxIds = new[] { referencedMinId, referencedMaxId };
			else if(referencedMinId == null)
				minMaxIds = referencedMaxId.Yield();
			else
				minMaxIds = referencedMinId.Yield();

			return minMaxIds;
		}


		/// <summary>
		/// Copies this instance in a shallow manner. 
		/// I.e. the underlying <see cref="IValueDescriptor"/>, <see cref="Value"/> and contained <see cref="IValue"/>'s won't be copied.
		/// </summary>
		/// <returns>The shallow copy.</returns>
		public object Clone()
		{
			// The constructor builds a fresh map with the same keys, then the stored readings are
			// copied so the copy holds the same dependency state.
			ValueAndDescriptor newInstance = new ValueAndDescriptor(ValueDescriptor, ConnectionCacheKey, Value);
			lock(_ReferencedValuesMapLock)
			{
				foreach((var key, var value) in _ReferencedValuesMap)
					newInstance._ReferencedValuesMap[key] = value;
			}
			return newInstance;
		}
	}
}
