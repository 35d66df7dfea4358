/*
 * Reflection and flag helpers for enums. GetFlags and IsFlagSet check at run time that T is an
 * enum marked Flags, because the struct constraint cannot enforce that. The two sequence methods
 * walk the Enum.GetValues order and wrap round from the last value to the first.
 */
namespace Common.Util {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;



    public static class EnumExtensions {
        /// <summary>
        ///     Tests whether the enum value is marked with the <see cref="ObsoleteAttribute" />.
        /// </summary>
        public static bool IsObsolete(this Enum value) {
            if (value == null) return false;

            // Looks up the field named after the value. A combined flags value or an undeclared
            // number has no such field, so the result is false.
            var fi = value.GetType()
                          .GetField(value.ToString());

            if (fi == null) return false;

            var attributes = (ObsoleteAttribute[])fi.GetCustomAttributes(typeof(ObsoleteAttribute) , false);

            return attributes.Length > 0;
        }



        public static IEnumerable<T> GetFlags<T>(this T value) where T : struct {
            CheckIsEnum<T>(true);
            // Yields each declared value that shares a bit with value. A declared zero member
            // never matches.
            foreach (T flag in Enum.GetValues(typeof(T)).Cast<T>()) {
                if ( value.IsFlagSet(flag) ) yield return flag;
            }
        }



        private static void CheckIsEnum<T>(bool withFlags) {
            if (!typeof(T).IsEnum) {
                throw new ArgumentException($"Type '{typeof(T).FullName}' is not an enum");
            }
            if (withFlags && !Attribute.IsDefined(typeof(T), typeof(FlagsAttribute))) {
                throw new ArgumentException($"Type '{typeof(T).FullName}' doesn't have the 'Flags' attribute");
            }
        }



        public static bool IsFlagSet<T>(this T value, T flag) where T : struct {
            CheckIsEnum<T>(true);
            // Both sides go through their 64-bit pattern. Value 5 (0b101) with flag 4 gives 4, so true; with flag
            // 2 it gives 0, so false; flag 0 is always false.
            var valueAsInt = ToBits(value);
            var flagAsInt = ToBits(flag);
            return ( valueAsInt & flagAsInt ) != 0;
        }



        private static ulong ToBits(object value) {
            if (Type.GetTypeCode(value.GetType()) == TypeCode.UInt64) {
                return Convert.ToUInt64(value , CultureInfo.InvariantCulture);
            }
            return unchecked((ulong)Convert.ToInt64(value , CultureInfo.InvariantCulture));
        }



        public static IEnumerable<T> GetEnumValuesStartingWith<T>(T startValue) where T : Enum {
            if (!typeof(T).IsEnum) {
                throw new ArgumentException($"Type '{typeof(T).FullName}' is not an enum!");
            }

            var enumValues = Enum.GetValues(typeof(T)).Cast<T>().ToArray();
            var totalValuesCount = enumValues.Length;
            var emittedValuesCount = 0;

            // Starting at startValue, every value is emitted exactly once, wrapping past the end.
            // For A,B,C,D starting at C it yields C, D, A, B.
            for (var index = 0; emittedValuesCount < totalValuesCount; index++) {
                var enumValue = enumValues[index % totalValuesCount];
                if (emittedValuesCount > 0 || enumValue.Equals(startValue)) {
                    yield return enumValue;
                    emittedValuesCount++;
                }
            }
        }



        public static IEnumerable<T> GetEnumValuesRange<T>(T start, T end) where T : Enum {
            if (!typeof(T).IsEnum) {
                throw new ArgumentException($"Type '{typeof(T).FullName}' is not an enum!");
            }

            var enumValues = Enum.GetValues(typeof(T)).Cast<T>().ToArray();
            var totalValuesCount = enumValues.Length;
            var index = 0;
            var didFindEnd = false;

            // Yields start through end inclusive and wraps when end comes first. With A,B,C,D, the
            // range C to A yields C, D, A; when start equals end, only that one value is yielded.
            for (var didFindStart = false ; !didFindEnd ; ) {
                var enumValue = enumValues[index % totalValuesCount];
                index++;
                if (!didFindStart) {
                    didFindStart = enumValue.Equals(start);
                }
                if (didFindStart) {
                    didFindEnd = enumValue.Equals(end);
                    yield return enumValue;
                }
            }
        }
    }
}
