/*
 * Big-endian packing helpers, UTF-8 decoding, and conversion of device timestamps to DateTime.
 */
namespace JalraRa
{
    using System;
    using System.Text;

    static class Methodes
    {
        public static uint BigEndianByteArrayToUint32(byte[] Data)
        {
            return BigEndianByteArrayToUint32(Data, 0);
        }

        public static uint BigEndianByteArrayToUint32(byte[] Data, int Index)
        {
            // Bytes 12 34 56 78 give 0x12345678. A first byte of 0x80 or more lands in the int
            // sign bit, but in the default unchecked context the cast to uint keeps the bit
            // pattern.
            return (uint)(Data[Index] << 24 | Data[Index + 1] << 16 | Data[Index + 2] << 8 | Data[Index + 3]);
        }

        public static ushort BigEndianByteArrayToUint16(byte[] Data, int Index)
        {
            return (ushort)(Data[Index] << 8 | Data[Index + 1]);
        }

        public static void Uint16ToBigEndianByteArray(byte[] Data, int Index, ushort Value)
        {
            Data[Index] = (byte)(Value >> 8);
            Data[Index + 1] = (byte)Value;
        }

        /// <summary>
        /// Writes the high half first, so 0x12345678 becomes 12 34 56 78.
        /// </summary>
        public static void Uint32ToBigEndianByteArray(byte[] Data, int Index, uint Value)
        {
            Uint16ToBigEndianByteArray(Data, Index, (ushort)(Value >> 16));
            Uint16ToBigEndianByteArray(Data, Index + 2, (ushort)Value);
        }

        public static string ByteArrayToString(byte[] Data, int Index, int Length)
        {
            // Length counts bytes, not characters.
            return Encoding.UTF8.GetString(Data, Index, Length);
        }

        /// <summary>
        /// Device timestamps count seconds since 2000-01-01 00:00 local time, the clock that
        /// Device.LimitHistoryPeriod compares them with.
        /// </summary>
        public static DateTime ImportGarnovoTimestamp(uint Timestamp)
        {
            // Example: 86400 gives midnight one day after the start point. The result has
            // unspecified DateTimeKind.
            return new DateTime(2000, 1, 1, 0, 0, 0).AddSeconds(Timestamp);
        }
    }
}
