/*
 * Turns indication messages from devices into readable event lines, and answers connection
 * indications that ask for an acknowledgement. ReceivedMessageIndication walks the message
 * argument by argument. AddEventLine appends timestamped text to EventLines for the main window.
 */
namespace JalraRa
{
    using System;
    using System.Collections;

    class DeviceControl
    {
        /// <summary>
        /// Readable event lines, filled by the receive thread under the lock on Device.DeviceList;
        /// the main window takes them over into its event list.
        /// </summary>
        public static ArrayList EventLines = new ArrayList();

        /// <summary>
        /// Ignores every message type except indications. GetArgumentFromMessage receives
        /// ArgumentStartIndex by reference, and the loop relies on that to move on to the next
        /// argument until it returns false.
        /// </summary>
        public static void ReceivedMessageIndication(Device device, byte MessageType, byte MessageSecondaryType, ref byte[] Message)
        {
            int ArgumentStartIndex = 0;
            int ArgumentPayloadStartIndex = 0;
            int ArgumentLen = 0;
            byte ArgumentType = 0;

            if (MessageType != Device.MessageTypeIndication)
                return;

            while (Device.GetArgumentFromMessage(Message, Message.Length, ref ArgumentStartIndex, ref ArgumentType, ref ArgumentLen, ref ArgumentPayloadStartIndex))
            {
                switch (ArgumentType)
                {
                    case Device.ArgumentTypeConnectIndication:
                        AddEventLine(device, "Verbindung aufgebaut");
                        break;

                    case Device.ArgumentTypeConnectIndicationAckRequest:
                        AddEventLine(device, "Verbindung aufgebaut, bestätigt");
                        // Replies with a one-byte request that carries only the acknowledgement
                        // argument.
                        device.SendMessage(new byte[] { Device.ArgumentTypeConnectIndicationAck }, 1, Device.MessageTypeRequest);
                        break;

                    case Device.ArgumentTypeDisconnectIndication:
                        AddEventLine(device, "Verbindung abgebaut");
                        break;

                    case Device.ArgumentTypeSimStatusIndication:
                        {
                            string SimStatus = "";
                            // Shows the payload as hex bytes; for example, payload 01 0A gives
                            // "SIM Status 01 0A".
                            for (int i = 0; i < ArgumentLen; i++)
                                SimStatus += " " + Message[ArgumentPayloadStartIndex + i].ToString("X2");
                            AddEventLine(device, "SIM Status" + SimStatus);
                        }
                        break;

                    default:
                        // An unknown argument type ends the whole method, so arguments after it
                        // are not read.
                        return;
                }
            }
        }

        private static void AddEventLine(Device device, string Text)
        {
            // Line format is local time in the current culture, two spaces, device name, colon,
            // then the text.
            EventLines.Add(DateTime.Now.ToString() + "  " + device.Name + ": " + Text);
        }
    }
}
