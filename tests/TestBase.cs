/*
 * Gives every test a fresh start: the constructor clears the static device list, its copy and the
 * event lines, fixes the history and message lifetimes, and points the data file at a deleted temp
 * file, while Dispose stops the server and closes the client. StartServer has to come before Send
 * or SendStatus, since it creates the client they use. Send builds and encrypts one packet with
 * DevicePackets, waits up to Timeout milliseconds and returns the decrypted reply, or null.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using JalraRa.DeviceStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalraRa.Tests
{
    /// <summary>
    /// Resets the program's static state for each test; a test that starts the server talks to it
    /// over loopback as device 7 with password "pw".
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        /// <summary>
        /// One fixed port for every test, which is one reason the assembly turns off parallel runs;
        /// the tests also share the static fields reset below.
        /// </summary>
        protected const int Port = 47123;
        protected const uint Identity = 7;
        protected UdpClient Client;

        protected TestBase()
        {
            Device.DeviceList.Clear();
            Device.DeviceListCopy = null;
            DeviceControl.EventLines.Clear();
            // LifetimesDropOldStatusesAndMessages counts on these two values.
            Settings.HistoryPeriodHours = 2;
            Settings.MessageLifetimeDays = 7;
            // Each test gets its own temp data file and starts without one; File.Delete does not
            // throw when the file is missing.
            JalraRa.DataFilePath = Path.Combine(Path.GetTempPath(), "JalraRa.Tests.dat");
            File.Delete(JalraRa.DataFilePath);
        }

        protected void StartServer()
        {
            Network.StartServer(Port);
            Client = new UdpClient("127.0.0.1", Port);
        }

        /// <summary>Sends one packet and returns the decrypted reply, or null when none comes.</summary>
        protected byte[] Send(string Password, byte MessageType, byte Sequence, byte[] Arguments, int Timeout = 3000)
        {
            byte[] Packet = DevicePackets.Packet(Identity, Password, MessageType, Sequence, Arguments);
            Client.Send(Packet, Packet.Length);
            // Set on each call because a caller may pass a short timeout to check that no reply
            // comes.
            Client.Client.ReceiveTimeout = Timeout;
            IPEndPoint Server = null;
            try
            {
                return DevicePackets.Decrypt(Password, Client.Receive(ref Server));
            }
            catch (SocketException)
            {
                // A receive timeout throws SocketException, which here means no reply.
                return null;
            }
        }

        protected byte[] SendStatus(uint Timestamp, byte Sequence = 0x80, string Password = "pw", int Timeout = 3000)
        {
            // Fixed values on channel 1 that the status and window tests compare against.
            return Send(Password, DevicePackets.MessageTypeStatus, Sequence,
                DevicePackets.StatusArgument(Timestamp, 1, 26201, 4711, 123456, 13404954, 52520008), Timeout);
        }

        public void Dispose()
        {
            Network.StopServer();
            // Client stays null in tests that neither call StartServer nor set it themselves.
            if (Client != null)
                Client.Close();
        }
    }
}
