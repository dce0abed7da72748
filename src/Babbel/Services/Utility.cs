using System;
using System.Collections.Generic;
using System.Linq;

namespace Babbel.Services
{
    /// <summary> Conversions between the device's buffers and strings or numbers. </summary>
    public static class Utility
    {
        /// <summary> Reads a string of at most length bytes, up to its terminating 0. </summary>
        /// <param name="buffer"> The buffer. </param>
        /// <param name="index"> Where the string starts. </param>
        /// <param name="length"> The bytes it takes in the buffer. </param>
        /// <returns> The string, without leading and trailing spaces. </returns>
        public static string ReadString(this List<byte> buffer, int index, int length)
        {
            // The string ends at the first 0 byte, else takes all length bytes. Spaces at both
            // ends are trimmed.
            List<byte> bytes = buffer.GetRange(index, length);
            int end = bytes.IndexOf(0);
            return BytesToString(end < 0 ? bytes : bytes.GetRange(0, end)).Trim();
        }

        /// <summary> Writes a string in length bytes, cut to length or filled with 0. </summary>
        /// <param name="buffer"> The buffer. </param>
        /// <param name="value"> The string. </param>
        /// <param name="index"> Where the string starts. </param>
        /// <param name="length"> The bytes it takes in the buffer. </param>
        public static void WriteString(List<byte> buffer, string value, int index, int length)
        {
            for (int i = 0; i < length; i++)
            {
                // Each char keeps only its low 8 bits, matching BytesToString's one byte per char.
                buffer[index + i] = i < value.Length ? (byte)value[i] : (byte)0;
            }
        }

        /// <summary> The number that the bytes hold, low byte first. </summary>
        public static int BytesToNumber(this List<byte> bytes)
        {
            int value = 0;
            for (int i = bytes.Count - 1; i >= 0; i--)
            {
                // Low byte first: 34 12 gives 0x1234. Only up to 4 bytes fit an int.
                value = (value << 8) | bytes[i];
            }
            return value;
        }

        /// <summary> The length bytes of a number, low byte first. </summary>
        public static List<byte> NumberToBytes(int value, int length)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < length; i++)
            {
                // Bytes past length are dropped: 0x12345 in 2 bytes gives 45 23.
                bytes.Add((byte)((value >> (8 * i)) & 0xFF));
            }
            return bytes;
        }

        /// <summary> Overwrites the buffer with the values, from index on. </summary>
        public static void WriteRange(List<byte> buffer, List<byte> values, int index)
        {
            for (int i = 0; i < values.Count; i++)
            {
                buffer[index + i] = values[i];
            }
        }

        /// <summary> The bytes of a hexadecimal string ("0AFF" gives 0x0A, 0xFF). </summary>
        public static List<byte> HexToBytes(this string hex)
        {
            // Throws FormatException for an odd length or a non-hex character. Only leading and
            // trailing whitespace is trimmed.
            return Convert.FromHexString(hex.Trim()).ToList();
        }

        /// <summary> The hexadecimal string of the bytes. </summary>
        public static string BytesToHex(this List<byte> bytes)
        {
            return Convert.ToHexString(bytes.ToArray());
        }

        /// <summary> The bytes as characters, one each. </summary>
        public static string BytesToString(this List<byte> bytes)
        {
            return new string(bytes.Select(x => (char)x).ToArray());
        }

        /// <summary> Centers a string in length characters, filled with spaces or cut. </summary>
        public static string CenterString(this string value, int length)
        {
            if (value.Length >= length)
            {
                return value.Substring(0, length);
            }
            // The extra space goes right: "AB" in 5 gives " AB  ".
            return value.PadLeft((length + value.Length) / 2).PadRight(length);
        }

        /// <summary> The CRC-16 (initial 0xFFFF, reflected polynomial 0xA001) of the bytes. </summary>
        public static int CalculateCRC(this List<byte> bytes)
        {
            // The result fits 16 bits; an empty list gives 0xFFFF.
            int crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc;
        }
    }
}
