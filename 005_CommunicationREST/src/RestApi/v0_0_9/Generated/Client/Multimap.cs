using System.Collections.Generic;

namespace Communication.REST.RestApi.v0_0_9.Generated.Client
{
    /// <summary>
    /// A dictionary that holds any number of values per key, e.g. for headers and query parameters.
    /// </summary>
    internal class Multimap<TKey, TValue> : Dictionary<TKey, IList<TValue>>
    {
        public void Add(TKey key, TValue value)
        {
            if (!TryGetValue(key, out var values))
            {
                values = new List<TValue>();
                Add(key, values);
            }
            values.Add(value);
        }

        public void Add(Multimap<TKey, TValue> other)
        {
            foreach (var pair in other)
            {
                foreach (var value in pair.Value)
                {
                    Add(pair.Key, value);
                }
            }
        }
    }
}
