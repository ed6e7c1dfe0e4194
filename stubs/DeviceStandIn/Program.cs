// Stand-in for a gateway device, the hardware that reports to JalraRa and is not on these machines.
// It sends one status report, administrative message (optionally cut into segments) or control
// indication, computed from its arguments, waits a few seconds for the server's reply and prints
// it decrypted.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalraRa.DeviceStandIn
{
    static class Program
    {
        const string Usage = @"usage: DeviceStandIn HOST PORT IDENTITY PASSWORD KIND VALUES
  status CHANNEL NETWORK LAC CELLID LONGITUDE LATITUDE   (position in millionths of a degree)
  message ORIGIN ADDRESS TEXT [SEGMENTS]                 (ORIGIN: sim, or CHANNEL/SIM such as 1/2)
  connect | disconnect | connect-ack
  simstatus HEXBYTES                                     (such as 01a2)";

        static int Main(string[] Args)
        {
            if (Args.Length < 5)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            uint Identity = uint.Parse(Args[2]);
            string Password = Args[3];
            using (UdpClient Client = new UdpClient(Args[0], int.Parse(Args[1])))
            {
                Client.Client.ReceiveTimeout = 3000;
                switch (Args[4])
                {
                    case "status":
                        Send(Client, Identity, Password, DevicePackets.MessageTypeStatus, DevicePackets.StatusArgument(DevicePackets.Now(),
                            byte.Parse(Args[5]), uint.Parse(Args[6]), ushort.Parse(Args[7]), uint.Parse(Args[8]), int.Parse(Args[9]), int.Parse(Args[10])));
                        break;

                    case "message":
                        {
                            byte Origin = Args[5] == "sim" ? (byte)0xa0 : (byte)(byte.Parse(Args[5].Split('/')[0]) << 4 | byte.Parse(Args[5].Split('/')[1]));
                            string Text = Args[7];
                            int Segments = Args.Length > 8 ? int.Parse(Args[8]) : 1;
                            uint Reference = (uint)new Random().Next(1, 256);
                            uint Timestamp = DevicePackets.Now();
                            int SegmentLength = (Text.Length + Segments - 1) / Segments;
                            for (int Number = 1; Number <= Segments; Number++)
                            {
                                int Start = Math.Min((Number - 1) * SegmentLength, Text.Length);
                                uint Header = Segments == 1 ? 0 : Reference << 16 | (uint)Segments << 8 | (uint)Number;
                                Send(Client, Identity, Password, DevicePackets.MessageTypeStatus, DevicePackets.MessageArgument(Origin, Timestamp,
                                    Header, Args[6], Text.Substring(Start, Math.Min(SegmentLength, Text.Length - Start))));
                            }
                        }
                        break;

                    case "connect":
                        Send(Client, Identity, Password, 2, new byte[] { 0x21 });
                        break;

                    case "disconnect":
                        Send(Client, Identity, Password, 2, new byte[] { 0x29 });
                        break;

                    case "connect-ack":
                        Send(Client, Identity, Password, 2, new byte[] { 0x22 });
                        break;

                    case "simstatus":
                        {
                            byte[] Payload = new byte[Args[5].Length / 2];
                            for (int i = 0; i < Payload.Length; i++)
                                Payload[i] = Convert.ToByte(Args[5].Substring(2 * i, 2), 16);
                            Send(Client, Identity, Password, 2, DevicePackets.Argument(0x31, Payload));
                        }
                        break;

                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            return 0;
        }

        static void Send(UdpClient Client, uint Identity, string Password, byte MessageType, byte[] Arguments)
        {
            byte[] Packet = DevicePackets.Packet(Identity, Password, MessageType, 0x80, Arguments);
            Client.Send(Packet, Packet.Length);
            Console.WriteLine("sent " + Packet.Length + " bytes, message type 0x" + MessageType.ToString("x2"));
            IPEndPoint Server = null;
            byte[] Reply;
            try
            {
                Reply = Client.Receive(ref Server);
            }
            catch (SocketException)
            {
                Console.WriteLine("no reply");
                return;
            }
            byte[] Body = Reply.Length > 8 ? DevicePackets.Decrypt(Password, Reply) : null;
            if (Body == null || Body.Length < 4)
            {
                Console.WriteLine("reply of " + Reply.Length + " bytes does not decrypt");
                return;
            }
            StringBuilder Text = new StringBuilder("reply: message type 0x" + Body[0].ToString("x2"));
            int Index = 4;
            if (Body[0] == 0x42 && Body.Length >= 7 && Body[4] == 0x02)
            {
                int Length = (Body[5] & 0x7f) << 7 | Body[6];
                for (Index = 7; Index + 4 <= Math.Min(7 + Length, Body.Length); Index += 4)
                {
                    uint Timestamp = (uint)(Body[Index] << 24 | Body[Index + 1] << 16 | Body[Index + 2] << 8 | Body[Index + 3]);
                    Text.Append(", acknowledged status " + Timestamp + " (" + new DateTime(2000, 1, 1).AddSeconds(Timestamp) + ")");
                }
            }
            for (; Index < Body.Length; Index++)
                Text.Append(", byte 0x" + Body[Index].ToString("x2"));
            Console.WriteLine(Text);
        }
    }
}
