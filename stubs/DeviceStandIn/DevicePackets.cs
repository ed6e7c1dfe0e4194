// Part of the stand-in for a gateway device (see Program.cs): builds the packets that a device
// sends to the server and decrypts the server's replies. The tests link this file as well.
using System;
using System.Collections.Generic;
using System.Text;

namespace JalraRa.DeviceStandIn
{
    static class DevicePackets
    {
        public const byte MessageTypeStatus = 0x41;

        /// <summary>Seconds since 2000-01-01 00:00 local time, the device clock.</summary>
        public static uint Now()
        {
            return (uint)((DateTime.Now - new DateTime(2000, 1, 1)).Ticks / TimeSpan.TicksPerSecond);
        }

        public static byte[] BigEndian(uint Value, int Length)
        {
            byte[] Bytes = new byte[Length];
            for (int i = Length - 1; i >= 0; i--, Value >>= 8)
                Bytes[i] = (byte)Value;
            return Bytes;
        }

        public static byte[] Concat(params byte[][] Parts)
        {
            List<byte> All = new List<byte>();
            foreach (byte[] Part in Parts)
                All.AddRange(Part);
            return All.ToArray();
        }

        /// <summary>An argument with a length: one byte below 0x80, else 0x80 | high seven bits, low seven bits.</summary>
        public static byte[] Argument(byte Type, byte[] Payload)
        {
            byte[] Length = Payload.Length < 0x80 ? new byte[] { (byte)Payload.Length }
                : new byte[] { (byte)(0x80 | Payload.Length >> 7), (byte)(Payload.Length & 0x7f) };
            return Concat(new byte[] { Type }, Length, Payload);
        }

        public static byte[] StatusArgument(uint Timestamp, byte Channel, uint NetworkNumber, ushort CellLac, uint CellId, int Longitude, int Latitude)
        {
            byte[] Network = BigEndian(NetworkNumber, 4);
            Network[0] = Channel;
            return Argument(0x01, Concat(BigEndian(Timestamp, 4),
                new byte[] { 0x11 }, Network,
                new byte[] { 0x12, Channel }, BigEndian(CellLac, 2),
                new byte[] { 0x13, Channel }, BigEndian(CellId, 4),
                new byte[] { 0x10 }, BigEndian((uint)Longitude, 4), BigEndian((uint)Latitude, 4)));
        }

        public static byte[] MessageArgument(byte Origin, uint Timestamp, uint ConcatenatedHeader, string Address, string Text)
        {
            byte[] AddressBytes = Encoding.UTF8.GetBytes(Address);
            byte[] TextBytes = Encoding.UTF8.GetBytes(Text);
            return Argument(0x3a, Concat(new byte[] { Origin }, BigEndian(Timestamp, 4), BigEndian(ConcatenatedHeader, 4),
                BigEndian((uint)AddressBytes.Length, 2), AddressBytes, BigEndian((uint)TextBytes.Length, 2), TextBytes));
        }

        public static byte[] Packet(uint Identity, string Password, byte MessageType, byte Sequence, byte[] Arguments)
        {
            byte[] Body = Concat(new byte[] { MessageType, Sequence, 0, 0 }, Arguments);
            return Concat(BigEndian(0x9C7B5201, 4), BigEndian(Identity, 4),
                new GarnovoAes(Password).EncryptBytesToBytes_Aes(Body, Body.Length));
        }

        /// <summary>The decrypted body of a reply: type, sequence (two bytes free), then arguments.</summary>
        public static byte[] Decrypt(string Password, byte[] Reply)
        {
            byte[] Crypted = new byte[Reply.Length - 8];
            Array.Copy(Reply, 8, Crypted, 0, Crypted.Length);
            return new GarnovoAes(Password).DecryptBytesFromBytes_Aes(Crypted);
        }
    }
}
