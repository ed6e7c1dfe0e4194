namespace JalraRa
{
    using System;
    using System.Net;
    using System.Net.Sockets;

    class Network
    {
        private static UdpClient Server;

        /// <summary>
        /// Listens on all local addresses; every datagram goes to Device.ReceivedMessageIndication
        /// under the lock on Device.DeviceList that the main window takes as well.
        /// </summary>
        public static void StartServer(int Port)
        {
            UdpState State = new UdpState();
            State.Endpoint = new IPEndPoint(IPAddress.Any, Port);
            State.Client = new UdpClient(State.Endpoint);
            Server = State.Client;
            State.Client.BeginReceive(new AsyncCallback(ReceiveCallback), State);
        }

        public static void StopServer()
        {
            if (Server != null)
            {
                Server.Close();
                Server = null;
            }
        }

        private static void ReceiveCallback(IAsyncResult Result)
        {
            UdpState State = (UdpState)Result.AsyncState;
            byte[] Message;
            try
            {
                Message = State.Client.EndReceive(Result, ref State.Endpoint);
            }
            catch (ObjectDisposedException)
            {
                return; // server closed
            }
            lock (Device.DeviceList)
            {
                Device.ReceivedMessageIndication(State.Endpoint.Address.ToString(), State.Endpoint.Port, Message);
            }
            State.Client.BeginReceive(new AsyncCallback(ReceiveCallback), State);
        }

        /// <summary>
        /// Sends from the server's socket, so replies leave from the server port.
        /// </summary>
        public static void SendViaServer(string IpAddress, int Port, byte[] Message)
        {
            Server.Send(Message, Message.Length, IpAddress, Port);
        }
    }
}
