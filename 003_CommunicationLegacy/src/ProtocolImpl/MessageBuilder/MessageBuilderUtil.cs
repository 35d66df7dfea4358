/*
 * Helpers that grow a List<byte> message payload. Numbers are appended most significant byte
 * first, whatever the host byte order, and strings as one ISO-8859-1 byte per character. Heating
 * time phases are packed into one byte for each end. The AppendBytes overloads return the same
 * list, so calls can be chained.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Communication.Legacy.ProtocolImpl.MessageBuilder
{
    internal static class MessageBuilderUtil
    {
        /// <summary>
        /// ISO-8859-1 maps each character to exactly one byte, so the encoded byte count equals the
        /// string length.
        /// </summary>
        private static readonly Encoding Encoding = Encoding.GetEncoding("ISO-8859-1");

        public static byte[] EncodeString(string value)
        {
            return Encoding.GetBytes(value);
        }

        /// <summary>
        /// Reverts the ordering of the byte array in place if necessary.
        /// </summary>
        /// <param name="bytes">the bytes to respect</param>
        /// <returns>the same array, reverted on a little-endian host unless it is only 1 byte long</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static byte[] RespectByteOrder(this byte[] bytes)
        {
            // A single byte has no order, so it is returned untouched.
            if (bytes.Length == 1)
            {
                return bytes;
            }

            // BitConverter uses host order, so reversing on little-endian hosts gives big-endian.
            // For example, short 0x1234 yields [0x34, 0x12] and is appended as [0x12, 0x34]; the
            // array is changed in place.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }

            return bytes;
        }

        /// <summary>
        /// Swaps the two bytes on little-endian hosts, for example 0x1234 becomes 0x3412, so that
        /// the value's in-memory layout is big-endian.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ushort RespectByteOrder(ushort data)
        {
            if (BitConverter.IsLittleEndian)
            {
                var b = BitConverter.GetBytes(data);

                Array.Reverse(b);

                return BitConverter.ToUInt16(b);
            }

            return data;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static uint RespectByteOrder(uint data)
        {
            if (BitConverter.IsLittleEndian)
            {
                var b = BitConverter.GetBytes(data);

                Array.Reverse(b);

                return BitConverter.ToUInt32(b);
            }

            return data;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<byte> AppendBytes(this List<byte> payload, byte value)
        {
            payload.Add(value);
            return payload;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<byte> AppendBytes(this List<byte> payload, short value)
        {
            payload.AddRange(RespectByteOrder(BitConverter.GetBytes(value)));
            return payload;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<byte> AppendBytes(this List<byte> payload, ushort value)
        {
            payload.AddRange(RespectByteOrder(BitConverter.GetBytes(value)));
            return payload;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<byte> AppendBytes(this List<byte> payload, int value)
        {
            payload.AddRange(RespectByteOrder(BitConverter.GetBytes(value)));
            return payload;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<byte> AppendBytes(this List<byte> payload, uint value)
        {
            payload.AddRange(RespectByteOrder(BitConverter.GetBytes(value)));
            return payload;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<byte> AppendBytes(this List<byte> payload, string value)
        {
            // No length prefix or terminator is written, so the reader needs the string length
            // from elsewhere in the message.
            payload.AddRange(Encoding.GetBytes(value));
            return payload;
        }

        /// <summary>
        /// Packs each end as hours*10 plus tens of minutes and drops the last minute digit. For
        /// example, 07:35 (455 minutes) gives 7*10+3 = 73, and 24:00 gives 240.
        /// </summary>
        public static void ConvertFromHeatingTime(HeatingTimePhase time, out byte start, out byte end)
        {
            // A disabled phase is written as 241 for both ends, one above the 240 reached by
            // 24:00.
            if (!time.IsEnabled)
            {
                start = 241;
                end = 241;
                return;
            }

            var hoursStart = time.StartTotalMinutes / 60;
            var minutesStart = time.StartTotalMinutes % 60;

            var hoursEnd = time.EndTotalMinutes / 60;
            var minutesEnd = time.EndTotalMinutes % 60;

            // Convert.ToByte throws OverflowException for results above 255 or below 0, so from
            // 26:00 (1560 minutes) on, or for negative minutes.
            start = Convert.ToByte(hoursStart * 10 + minutesStart / 10);
            end = Convert.ToByte(hoursEnd * 10 + minutesEnd / 10);
        }
    }
}
