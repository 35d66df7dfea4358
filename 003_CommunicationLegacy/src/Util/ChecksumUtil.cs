using System.Collections.Generic;

namespace Communication.Legacy.Util
{
    // ReSharper disable once RedundantNameQualifier
    internal static class ChecksumUtil
    {
        /// <summary>
        /// Updates the checksum to include another byte. Currently the CRC is a crappy xor sum.
        /// </summary>
        /// <returns>The updated checksum.</returns>
        public static byte UpdateCrc(byte oldCrc, byte newByte)
        {
            // The shifted byte is cast to byte before the xor, so its top bit is dropped. Example:
            // newByte 0x81 gives 0x81 ^ 0x02 = 0x83 xored into the old value.
            return (byte)(oldCrc ^ newByte ^ ((byte)(newByte << 1))); // looks like a crc, works like a crc, but is not a crc
        }

        /// <summary>
        /// Calculates the checksum for a given frame.
        /// </summary>
        /// <param name="frame">The frame where the checksum is to be calculated.</param>
        /// <returns>The calculated checksum.</returns>
        public static byte CalculateCrc(IReadOnlyList<byte> frame)
        {
            // Starting from zero means an empty frame yields checksum 0, and a leading 0x00 byte
            // leaves the result unchanged.
            byte checksum = 0;
            for (int i = 0; i < frame.Count; i++)
            {
                checksum = UpdateCrc(checksum, frame[i]);
            }

            return checksum;
        }
    }
}
