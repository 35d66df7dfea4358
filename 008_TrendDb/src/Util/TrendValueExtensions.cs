/*
 * Computes how many bytes TrendDbSerializationUtil writes for one value or a list, so the
 * serializer can size its byte array exactly and GetNumberOfEntriesToWrite can weigh entries
 * against its page budget. Each value takes 7 bytes: 2 for the id, 1 for the type and 4 for the
 * float.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Trend.Db.Poco;

namespace Trend.Db.Util
{
    /// <summary>
    /// Utility extension method for <see cref="TrendValue"/> and <see cref="TrendValue"/> lists.
    /// </summary>
    internal static class TrendValueExtensions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetSerializedBytesCount(this TrendValue tv)
        {
            if (tv == null)
                return 0;

            if (tv is TrendStringValue stringValue)
            {
                // A string value adds a 2-byte length plus its UTF-8 bytes, so "abc" gives 7 + 2 +
                // 3 = 12.
                int length = stringValue.StringValueBytes.Length;
                return TrendDbSerializationUtil.VALUE_OVERALL_BYTES_COUNT_DEFAULT + TrendDbSerializationUtil.STRING_LENGTH_BYTES_COUNT + length;
            }

            return TrendDbSerializationUtil.VALUE_OVERALL_BYTES_COUNT_DEFAULT;
        }

        public static int GetSerializedBytesCount(this IReadOnlyList<TrendValue> tvs)
        {
            if (tvs == null)
                return 0;

            int count = 0;
            for (int i = 0; i < tvs.Count; i++)
            {
                TrendValue tv = tvs[i];
                // A null item counts 0 bytes, the same as the single-value overload.
                if (tv == null)
                    continue;

                count += TrendDbSerializationUtil.VALUE_OVERALL_BYTES_COUNT_DEFAULT;

                if (tv is TrendStringValue stringValue)
                {
                    count += TrendDbSerializationUtil.STRING_LENGTH_BYTES_COUNT;
                    count += stringValue.StringValueBytes.Length;
                }
            }

            return count;
        }
    }
}
