/*
 * LINQ-style helpers for building and filtering sequences. Most are lazy iterators, so their
 * bodies, including the null checks, run only when the result is first enumerated. Fork is the
 * exception and reads its source at once.
 */
namespace Common.Util {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;



    public static class GenericCollectionsExtensions {
        /// <summary>
        ///     Returns an IEnumerable&lt;T&gt; containing a single element; otherwise if the specified object is null it returns
        ///     an empty IEnumerable&lt;T&gt;.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IEnumerable<T> Yield<T>(this T? item) where T : notnull {
            if ( item == null ) {
                yield break;
            }

            yield return item;
        }



        /// <summary>
        ///     Returns an IEnumerable&lt;T&gt; containing elements of the specified collection (<see cref="enumerable" />) that are
        ///     non-null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IEnumerable<T> SkipNull<T>(this IEnumerable<T?> enumerable) where T : notnull {
            // The null-forgiving operator only changes the static type from T? to T; Where does
            // the filtering.
            return enumerable.Where(x => x != null)!;
        }



        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsEmpty<T>(this ICollection<T>? collection) {
            if ( collection == null ) {
                return true;
            }

            return collection.Count == 0;
        }



        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsNotEmpty<T>(this ICollection<T>? collection) {
            if ( collection == null ) {
                return false;
            }

            return collection.Count != 0;
        }



        /// <summary>
        ///     Splits a collection into matching and non-matching elements within an iterator.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Fork<T>(this IEnumerable<T> source, Func<T, bool> selector, out IEnumerable<T> matches, out IEnumerable<T> nonMatches) {
            // ToLookup enumerates source once and keeps the groups, so both outputs reflect the
            // items at call time. A side with no items is an empty sequence, not null.
            var bag = source.ToLookup(selector);
            matches = bag[true];
            nonMatches = bag[false];
        }



        // Based on https://stackoverflow.com/a/3286596/181087
        public static IEnumerable<T> Add<T>(this IEnumerable<T>? e, T value) {
            // Lazily appends value after e's items. A null e yields value alone.
            if ( e != null ) {
                foreach ( var originalValue in e ) {
                    yield return originalValue;
                }
            }

            yield return value;
        }



        // Based on https://stackoverflow.com/a/13731854/181087
        public static IEnumerable<TSource> SkipWhileIncludeLastSkipped<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate) {
            if ( source == null ) {
                throw new ArgumentNullException(nameof(source));
            }

            // hasLast is needed because default(TSource) can't tell "no previous element" apart
            // from a real one.
            var isYielding = false;
            var hasLast = false;
            var last = default(TSource);

            foreach ( var element in source ) {
                // At the first element that fails predicate, the element just before it, if any,
                // is emitted first. For 1,2,3,4,5 with x < 3 this yields 2,3,4,5, and an empty
                // source yields nothing.
                if ( !isYielding && !predicate(element) ) {
                    isYielding = true;

                    if (hasLast) {
                        yield return last;
                    }
                }

                if ( isYielding ) {
                    yield return element;
                }

                last = element;
                hasLast = true;
            }

            // When predicate held for every element, the last skipped element is still returned,
            // so 1,2 with x < 3 gives 2.
            if ( !isYielding && hasLast ) {
                yield return last;
            }
        }



        public static IEnumerable<TSource> TakeWhileIncludeOneExtra<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate) {
            if ( source == null ) {
                throw new ArgumentNullException(nameof(source));
            }

            // Each element is yielded before it is tested, so the first failing one is included:
            // 1,2,3,4 with x < 3 gives 1,2,3. Predicate is never called past that element.
            foreach ( var element in source ) {
                yield return element;
                if ( !predicate(element) ) {
                    break;
                }
            }
        }



        /// <summary>
        ///     Returns only elements which are distinct by keys on the property specified by <see cref="keySelector" />.<br />
        ///     Based on <a href="https://stackoverflow.com/a/137783/181087">this StackOverflow answer</a> and <a href="https://github.com/MoreLinq/MoreLINQ/blob/master/MoreLinq/DistinctBy.cs">MoreLinq</a>
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource>? source, Func<TSource, TKey> keySelector) {
            // The first element for each key wins, and later ones with an equal key under the key
            // type's default equality are dropped. A null source gives an empty sequence, and each
            // enumeration starts a new key set.
            var seenKeys = new HashSet<TKey>();
            foreach (var element in source ?? Enumerable.Empty<TSource>() ) {
                if ( seenKeys.Add(keySelector(element)) ) {
                    yield return element;
                }
            }
        }
    }
}
