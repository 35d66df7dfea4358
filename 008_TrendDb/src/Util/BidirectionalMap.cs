using System;
using System.Collections.Generic;
using System.Linq;

namespace Trend.Db.Util
{
    /// <summary>
    /// Bidirectional map that allows to access the mapped keys or values as index.
    /// </summary>
    /// <typeparam name="T1">Type of the first element.</typeparam>
    /// <typeparam name="T2">Type of the second element.</typeparam>
    public class BidirectionalMap<T1, T2>
    {
        /// <summary>
        /// Indexer.
        /// </summary>
        /// <typeparam name="T3">Type of lookup index.</typeparam>
        /// <typeparam name="T4">Element type.</typeparam>
        public class Indexer<T3, T4>
        {
            private readonly Dictionary<T3, T4> _Dictionary;
            private readonly Dictionary<T4, T3> _Other;

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="dictionary">Dictionary that holds the values.</param>
            internal Indexer(Dictionary<T3, T4> dictionary)
            {
                _Dictionary = dictionary;
            }

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="dictionary">Dictionary that holds the values.</param>
            /// <param name="other">Dictionary that holds the opposite direction.</param>
            internal Indexer(Dictionary<T3, T4> dictionary, Dictionary<T4, T3> other)
            {
                _Dictionary = dictionary;
                _Other = other;
            }

            /// <summary>
            /// Index setter and getter.
            /// </summary>
            /// <param name="index">Index, e.g. key of the used dictionary instance.</param>
            /// <returns>Mapped value.</returns>
            public T4 this[T3 index]
            {
                // The setter updates both sides, dropping any pair that the new one replaces.
                // Add and Remove keep both sides paired.
                get { return _Dictionary[index]; }
                set
                {
                    if (_Other != null)
                    {
                        T3 oldKey;
                        bool valueTaken = _Other.TryGetValue(value, out oldKey);
                        T4 oldValue;
                        if (_Dictionary.TryGetValue(index, out oldValue))
                            _Other.Remove(oldValue);
                        if (valueTaken)
                            _Dictionary.Remove(oldKey);
                        _Other[value] = index;
                    }
                    _Dictionary[index] = value;
                }
            }

            /// <summary>
            /// Try to get the value for a specified id ('index').
            /// </summary>
            /// <param name="key">Id to lookup.</param>
            /// <param name="value">Associated value if found.</param>
            /// <returns>Value if the requested index was found.</returns>
            public bool TryGet(T3 key, out T4 value)
            {
                return _Dictionary.TryGetValue(key, out value);
            }

            /// <summary>
            /// Try to get all values for a specified list of indices. Indices that cannot be found are not returned at all.
            /// </summary>
            /// <param name="keys">Keys/indices to lookup.</param>
            /// <returns>Array of the found values.</returns>
            public T4[] GetAll(IReadOnlyList<T3> keys)
            {
                // Results follow the dictionary's enumeration order, not the order of the keys.
                // Missing keys are dropped, so the result can be shorter than the key list. The
                // cost is the dictionary size times the key count.
                return _Dictionary.Where(x => keys.Contains(x.Key)).Select(x => x.Value).ToArray();
            }

            /// <summary>
            /// For now simply cast the instance to IReadOnlyDictionary.
            /// </summary>
            /// <returns>Dictionary.</returns>
            public IReadOnlyDictionary<T3, T4> AsDictionary()
            {
                // The live dictionary is returned, so later map changes show through it.
                return _Dictionary;
            }
        }

        private readonly Dictionary<T1, T2> _Forward;
        private readonly Dictionary<T2, T1> _Reverse;

        /// <summary>
        /// Constructor.
        /// </summary>
        public BidirectionalMap()
        {
            _Forward = new Dictionary<T1, T2>();
            _Reverse = new Dictionary<T2, T1>();

            Forward = new Indexer<T1, T2>(_Forward, _Reverse);
            Reverse = new Indexer<T2, T1>(_Reverse, _Forward);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="initialCapacity">The initial number of elements that the bidirectional map can contain.</param>
        public BidirectionalMap(int initialCapacity)
        {
            _Forward = new Dictionary<T1, T2>(initialCapacity);
            _Reverse = new Dictionary<T2, T1>(initialCapacity);

            Forward = new Indexer<T1, T2>(_Forward, _Reverse);
            Reverse = new Indexer<T2, T1>(_Reverse, _Forward);
        }

        /// <summary>
        /// Add a new pair of values into the map.
        /// </summary>
        /// <param name="t1">First value.</param>
        /// <param name="t2">Second value.</param>
        /// <returns>Successful.</returns>
        public bool Add(T1 t1, T2 t2)
        {
            // This flag tracks whether the forward insert succeeded, so a failed reverse insert
            // can be rolled back and both sides stay paired.
            bool addedToForward = false;

            try
            {
                // A null or duplicate key throws here. Catching the exception turns it into a
                // false result.
                _Forward.Add(t1, t2);
                addedToForward = true;

                _Reverse.Add(t2, t1);
            }
            catch (ArgumentNullException)
            {
                if (addedToForward)
                {
                    // Roll back.
                    _Forward.Remove(t1);
                }

                return false;
            }
            catch (ArgumentException)  // key already exists
            {
                if (addedToForward)
                {
                    // Roll back.
                    _Forward.Remove(t1);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Remove the pair from the map.
        /// </summary>
        /// <param name="t1">First value.</param>
        /// <returns>Successfully removed.</returns>
        public bool Remove(T1 t1)
        {
            try
            {
                T2 t2;
                // An unknown key returns false without touching the reverse side.
                if (!_Forward.TryGetValue(t1, out t2))
                    return false;
                
                bool removedFromForward = _Forward.Remove(t1);
                bool removedFromReverse = _Reverse.Remove(t2);

                // This is only true when both sides held the pair, as they do when every pair was
                // added through Add.
                return removedFromForward && removedFromReverse;
            }
            catch (ArgumentNullException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Indexer to access the first value.
        /// </summary>
        public Indexer<T1, T2> Forward { get; }

        /// <summary>
        /// Indexer to access the second value.
        /// </summary>
        public Indexer<T2, T1> Reverse { get; }
    }
}
