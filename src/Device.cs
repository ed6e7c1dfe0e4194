/*
 * Keeps a registry of known devices and handles their traffic over UDP. A datagram enters through
 * ReceivedMessageIndication, which matches the cleartext device identity and hands the encrypted
 * rest to that device's MessageFromDeviceIndication. That method decrypts with the device password
 * and forwards non-status messages to DeviceControl. It parses status messages into a time-ordered
 * status history and into administrative text messages, rebuilding segmented ones from their
 * pieces, and answers through SendMessage with an acknowledgement. The static CheckLifetimes trims
 * old history entries and messages. Readers walk the history newest-first with GetLastDeviceStatus
 * and then GetNextDeviceStatus.
 */
namespace JalraRa
{
    using System;
    using System.Collections;

    [Serializable]
    public class Device
    {
        /// <summary>
        /// Number of wireless channels; a channel index read from a status sub-argument must be
        /// below this, or parsing of the whole message stops.
        /// </summary>
        public const uint WlChannelCount = 2;

        /// <summary>
        /// Fallback window, in hours, for LimitHistoryPeriod when Settings.HistoryPeriodHours is 0;
        /// 2 hours keeps entries up to 7200 seconds old.
        /// </summary>
        public const uint DefaultHistoryPeriodHours = 2;
        public const uint HistoryPeriodHoursLimit = 8760;
        /// <summary>
        /// Fallback message lifetime in days for CheckAdminMessagesLifetime when
        /// Settings.MessageLifetimeDays is 0; 7 days is 604800 seconds.
        /// </summary>
        public const uint DefaultMessageLifetimeDays = 7;
        public const uint MessageLifetimeDaysLimit = 365;

        /// <summary>
        /// Sent big-endian in the first four bytes of every datagram in both directions; incoming
        /// datagrams with any other value are dropped.
        /// </summary>
        private const uint JalraRaProtocolIdentity = 0x9C7B5201;
        // argument types
        private const byte ArgumentTypeStatusPacket = 0x01;
        private const byte ArgumentTypeStatusPacketAck = 0x02;
        private const byte ArgumentTypeGeoPosition = 0x10;
        private const byte ArgumentTypeNetworkNumber = 0x11;
        private const byte ArgumentTypeCellLac = 0x12;
        private const byte ArgumentTypeCellId = 0x13;
        // argument lengths
        private const byte ArgumentLenNetworkNumber = 4;
        /// <summary>
        /// These four types have fixed payload sizes, so GetArgumentFromMessage reads no length
        /// byte for them; the CellLac and CellId sizes include one leading channel-index byte.
        /// </summary>
        private const byte ArgumentLenGeoPosition = 8;
        private const byte ArgumentLenCellLac = 3;
        private const byte ArgumentLenCellId = 5;
    	/// <summary>
    	/// Connection and SIM types; if one appears at the top level of a status message, parsing
    	/// of that message is abandoned.
    	/// </summary>
    	public const byte ArgumentTypeConnectRequest = 0x20;
    	public const byte ArgumentTypeConnectIndication = 0x21;
    	public const byte ArgumentTypeConnectIndicationAckRequest = 0x22;
    	public const byte ArgumentTypeConnectIndicationAck = 0x23;
    	public const byte ArgumentTypeDisconnectRequest = 0x28;
    	public const byte ArgumentTypeDisconnectIndication = 0x29;
    	public const byte ArgumentTypeSimStatusRequest = 0x30;
    	public const byte ArgumentTypeSimStatusIndication = 0x31;
    	public const byte ArgumentTypeSimAdditionalContingentRequest = 0x32;
        /// <summary>
        /// The available and message indications come in with a status message, and each turns into
        /// a one-byte ack in the reply.
        /// </summary>
        public const byte ArgumentTypeMessageAvailableIndication = 0x38;
        public const byte ArgumentTypeMessageAvailableIndicationAck = 0x39;
        public const byte ArgumentTypeMessageIndication = 0x3a;
        public const byte ArgumentTypeMessageIndicationAck = 0x3b;

        public const byte MessageTypeRequest = 1;
        public const byte MessageTypeIndication = 2;

        /// <summary>
        /// Message types in the first byte of the decrypted header; MessageTypeStatus is parsed
        /// here, and MessageTypeStatusAck marks the reply.
        /// </summary>
        private const byte MessageTypeStatus = 0x41;
        private const byte MessageTypeStatusAck = 0x42;
        /// <summary>
        /// Cleartext outer header: four bytes of protocol identity, then four bytes of device
        /// identity, both big-endian.
        /// </summary>
        private const int ProtocolHeaderLen = 8;
        /// <summary>
        /// Inner header, which is encrypted with the payload: message type, secondary type (a
        /// sequence number for status messages), then two bytes the sender fills.
        /// </summary>
        private const int MessageHeaderLen = 4;
        private const int ProtocolMessageHeaderLen = ProtocolHeaderLen + MessageHeaderLen;
        private const int CryptoBlockLen = 16;
        /// <summary>
        /// Size of the status reply buffer; the ack loop stops adding timestamps before this is
        /// exceeded.
        /// </summary>
        public const int MessagePayloadMaxLen = 1343;
    	/// <summary>
    	/// Source byte value that GetLatestMessageSourceChannel shows as the SIM manager instead of
    	/// splitting it into channel and SIM nibbles.
    	/// </summary>
    	private const byte MessageSourceSimManager = 0xa0;

        /// <summary>
        /// Matched against bytes 4 to 7 of incoming datagrams and written to the same place in
        /// outgoing ones.
        /// </summary>
        public uint Identity;
        public string Name;
        /// <summary>
        /// Handed to GarnovoAes as the key for both decryption and encryption; a wrong password
        /// makes decryption return null, and the datagram is then ignored.
        /// </summary>
        public string Password;
        /// <summary>
        /// Overwritten by each datagram that decrypts, so replies go to the address and port the
        /// device last sent from.
        /// </summary>
        public string IpAddress;
        public int UdpPort;
        /// <summary>
        /// Counts how many entries GetNextDeviceStatus has moved back from the newest;
        /// GetLastDeviceStatus resets it.
        /// </summary>
        private int StatusOutputPointer;
        /// <summary>
        /// The status sequence number expected next; a match only increments it, and a mismatch
        /// triggers a reply and resets it to 1.
        /// </summary>
        private byte ExpectedSequenceNumber = 1;

        /// <summary>
        /// DeviceStatus entries ordered by ascending TimeStamp, kept so by the insertion in
        /// MessageFromDeviceIndication and trimmed from the front by LimitHistoryPeriod.
        /// </summary>
        public ArrayList DeviceStatusHistory = new ArrayList();
        /// <summary>
        /// Complete administrative messages in arrival order; the GetLatestMessage family reads
        /// index 0, so the earliest kept message is shown first.
        /// </summary>
        public ArrayList AdminMessages = new ArrayList();
        /// <summary>
        /// Segments of split administrative messages waiting for their siblings, for all sources
        /// together.
        /// </summary>
        public ArrayList AdminMessageSegments = new ArrayList();

        public Device(uint Identity, string Name, string Password)
        {
            // Constructing with a known identity updates the listed device and leaves this new
            // object unregistered, so callers should not keep the new instance. During a list
            // rebuild a device found in the copy is re-added with its history and takes the
            // given Name and Password.
            foreach (Device OldDevice in DeviceList)
            {
                if (OldDevice.Identity == Identity)
                {
                    OldDevice.Name = Name;
                    OldDevice.Password = Password;
                    return;
                }
            }
            // DeviceListCopy is null until StartUpdateDeviceList first runs, so outside a rebuild
            // only DeviceList is searched.
            if (DeviceListCopy != null)
            {
                foreach (Device OldDevice in DeviceListCopy)
                {
                    if (OldDevice.Identity == Identity)
                    {
                        OldDevice.Name = Name;
                        OldDevice.Password = Password;
                        DeviceList.Add(OldDevice);
                        return;
                    }
                }
            }
            // An identity not found in either list creates a new device with empty history and no
            // address; it can send only after its first datagram decrypts.
            this.Name = Name;
            this.Identity = Identity;
            this.Password = Password;
            DeviceList.Add(this);
        }
        /// <summary>
        /// All registered devices; ReceivedMessageIndication and CheckLifetimes iterate it.
        /// </summary>
        public static ArrayList DeviceList = new ArrayList();
        /// <summary>
        /// Snapshot taken by StartUpdateDeviceList; devices in it whose identity is never passed to
        /// the constructor again drop out of DeviceList.
        /// </summary>
        public static ArrayList DeviceListCopy;

        /// <summary>
        /// Starts a list rebuild: after this call, each constructor call with a known identity
        /// moves that device back with its history kept.
        /// </summary>
        public static void StartUpdateDeviceList()
        {
            DeviceListCopy = new ArrayList(DeviceList);
            DeviceList.Clear();
        }

        /// <summary>
        /// Entry point for raw datagrams; it validates only the cleartext outer header, and
        /// decryption and further checks belong to the matched device.
        /// </summary>
        public static void ReceivedMessageIndication(string ClientIpAddress, int Port, byte[] Message)
        {
            if (Message.Length < ProtocolHeaderLen) return;
            uint ProtocolIdentity = Methodes.BigEndianByteArrayToUint32(Message);
            if (ProtocolIdentity != JalraRaProtocolIdentity) return;
            uint DeviceIdentity = Methodes.BigEndianByteArrayToUint32(Message, 4);
            // Identity 0 is rejected even if a device with identity 0 is registered.
            if (DeviceIdentity == 0) return;
            foreach (Device device in DeviceList)
            {
                if (device.Identity == DeviceIdentity)
                {
                    // Strips the eight-byte outer header; a datagram of exactly eight bytes gives
                    // an empty payload, which MessageFromDeviceIndication ignores.
                    byte[] Payload = new byte[Message.Length - ProtocolHeaderLen];
                    for (int i = 0; i < Message.Length - ProtocolHeaderLen; i++)
                    {
                        Payload[i] = Message[i + ProtocolHeaderLen];
                    }
                    // Only the first device with a matching identity receives the datagram;
                    // unknown identities are dropped silently.
                    device.MessageFromDeviceIndication(ClientIpAddress, Port, Payload);
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the inner header plus payload, encrypts it with the device password, prefixes the
        /// cleartext outer header, and sends it to the address last learned from this device.
        /// </summary>
        public void SendMessage(byte[] Message, int MessageLen, byte MessageType)
        {
            byte[] PlainMessage = new byte[MessageHeaderLen + MessageLen];
            PlainMessage[0] = MessageType;
            PlainMessage[1] = 0;
            // Fills the two header bytes after the secondary type with a random 16-bit value; the
            // secondary byte is always 0 on outgoing messages.
            Methodes.Uint16ToBigEndianByteArray(PlainMessage, 2, (ushort)(new Random()).Next()); // sequence number
            for (int i = 0; i < MessageLen; i++)
            {
                PlainMessage[i + MessageHeaderLen] = Message[i];
            }
            GarnovoAes aes = new GarnovoAes(Password);
            byte[] CryptedMessage = aes.EncryptBytesToBytes_Aes(PlainMessage, MessageHeaderLen + MessageLen);
            // If encryption fails, nothing is sent and the caller is not told.
            if (CryptedMessage == null)
            {
                return;
            }
            byte[] ProtocolMessage = new byte[ProtocolHeaderLen + CryptedMessage.Length];
            Methodes.Uint32ToBigEndianByteArray(ProtocolMessage, 0, JalraRaProtocolIdentity);
            // Identity goes in cleartext so the receiver can pick the password before decrypting.
            Methodes.Uint32ToBigEndianByteArray(ProtocolMessage, 4, Identity);
            for (int i = 0; i < CryptedMessage.Length; i++)
            {
                ProtocolMessage[i + ProtocolHeaderLen] = CryptedMessage[i];
            }

            // Before any datagram from this device has decrypted, IpAddress is null and UdpPort is
            // 0.
            Network.SendViaServer(IpAddress, UdpPort, ProtocolMessage);
        }

        /// <summary>
        /// Decrypts one payload and handles it as either a pass-through message or a status message
        /// made of TLV arguments. A status message updates the history and admin messages, then may
        /// send an acknowledgement. Any early return leaves the sequence state and ack flags of
        /// already-stored entries unchanged.
        /// </summary>
        private void MessageFromDeviceIndication(string ClientIpAddress, int Port, byte[] CryptedMessage)
        {
            int ArgumentStartIndex = 0;
            int ArgumentPayloadStartIndex = 0;
            int ArgumentPayloadStartIndexInner = 0, i;
            byte ArgumentType = 0;
            byte ArgumentSecondaryType = 0;
            int ArgumentLen = 0, SecondaryArgumentLen = 0;
            int ArgumentStartIndexInner;
            DeviceStatus NewStatus, ExistingStatus;
            bool MessageAvailableIndicationReceived = false;
            bool MessageIndicationReceived = false;

            if (CryptedMessage.Length == 0)
                return;
            GarnovoAes aes = new GarnovoAes(Password);
            byte[] Message = aes.DecryptBytesFromBytes_Aes(CryptedMessage); // Crypto
            if (Message == null)
            {
                return;
            }
            int MessageLen = Message.Length;
            // The address is taken only after successful decryption, so undecryptable datagrams
            // cannot redirect replies.
            IpAddress = ClientIpAddress;
            UdpPort = Port;

            if (MessageLen < MessageHeaderLen)
            {
                return;
            }
            // For status messages the secondary type is the sequence number checked against
            // ExpectedSequenceNumber at the end.
            byte MessageType = Message[ArgumentStartIndex];
            byte MessageSecondaryType = Message[ArgumentStartIndex + 1];
            MessageLen -= MessageHeaderLen;
            ArgumentStartIndex += MessageHeaderLen;

            if (ArgumentStartIndex + MessageLen > Message.Length)
            {
                return;
            }

            // Non-status messages skip the sequence logic and get no status reply here;
            // DeviceControl receives only the bytes after the four-byte header.
            if (MessageType != MessageTypeStatus) // every message except status report
            {
                byte[] MessageLocal = new byte[MessageLen];
                for (i = 0; i < MessageLen; i++)
                    MessageLocal[i] = Message[ArgumentStartIndex++];
                DeviceControl.ReceivedMessageIndication(this, MessageType, MessageSecondaryType, ref MessageLocal);
                return;
            }

            // Walks top-level arguments to the end of the decrypted buffer; GetArgumentFromMessage
            // advances ArgumentStartIndex past each one.
            while (ArgumentStartIndex < Message.Length)
            {
                if (!GetArgumentFromMessage(Message, Message.Length, ref ArgumentStartIndex, ref ArgumentType, ref ArgumentLen, ref ArgumentPayloadStartIndex))
                {
                    return;
                }
                // The break statements leave only the switch; a return in any case drops the rest
                // of the message, and the reply is skipped too.
                switch (ArgumentType)
                {
                    case ArgumentTypeConnectRequest: // these arguments are not expected in a gateway status message
                    case ArgumentTypeConnectIndication:
                    case ArgumentTypeConnectIndicationAckRequest:
                    case ArgumentTypeConnectIndicationAck:
                    case ArgumentTypeDisconnectRequest:
                    case ArgumentTypeDisconnectIndication:
                    case ArgumentTypeSimStatusRequest:
                    case ArgumentTypeSimStatusIndication:
                    case ArgumentTypeSimAdditionalContingentRequest:
                        return;

                    // Has no payload; the flag makes the reply carry an available-indication ack
                    // and forces a reply even when the sequence number matches.
                    case ArgumentTypeMessageAvailableIndication:
                        {
                            MessageAvailableIndicationReceived = true; // device has already received message
                        }
                        break;

                    case ArgumentTypeMessageIndication:
                        {
                            MessageIndicationReceived = true; // device has already received message
                            // Payload layout: origin (1 byte), timestamp (4), concatenation header
                            // (4), source address length (2), address, message length (2), text.
                            // More than 11 bytes are needed to read the fixed part up to the
                            // address length.
                            if (ArgumentLen > 11)
                            {
                                byte MessageOrigin;
                                uint Timestamp;
                                uint ConcatenatedHeader;
                                ushort SourceAddressLen;
                                ushort MessageLength;
                                bool AdminMessageComplete;
                                string SourceAddressReadable;
                                string MessageReadable;
                                AdminMessage AdministrativeMessage;
                                MessageOrigin = Message[ArgumentPayloadStartIndex];
                                Timestamp = Methodes.BigEndianByteArrayToUint32(Message, ArgumentPayloadStartIndex + 1);
                                ConcatenatedHeader = Methodes.BigEndianByteArrayToUint32(Message, ArgumentPayloadStartIndex + 1 + 4);
                                SourceAddressLen = Methodes.BigEndianByteArrayToUint16(Message, ArgumentPayloadStartIndex + 1 + 4 + 4);
                                // These bounds checks use the end of the whole decrypted buffer,
                                // not the end of this argument; if a check fails the text is
                                // skipped but the ack flag stays set.
                                if (Message.Length >= ArgumentPayloadStartIndex + 1 + 4 + 4 + 2 + SourceAddressLen + 2)
                                {
                                    MessageLength = Methodes.BigEndianByteArrayToUint16(Message, ArgumentPayloadStartIndex + 1 + 4 + 4 + 2 + SourceAddressLen);
                                    if (Message.Length >= ArgumentPayloadStartIndex + 1 + 4 + 4 + 2 + SourceAddressLen + 2 + MessageLength)
                                    {
                                        AdminMessageComplete = false;
                                        SourceAddressReadable = Methodes.ByteArrayToString(Message, ArgumentPayloadStartIndex + 1 + 4 + 4 + 2, SourceAddressLen);
                                        MessageReadable = Methodes.ByteArrayToString(Message, ArgumentPayloadStartIndex + 1 + 4 + 4 + 2 + SourceAddressLen + 2, MessageLength);
                                        AdministrativeMessage = new AdminMessage()
                                        {
                                            Timestamp = Timestamp,
                                            ConcatenatedHeader = ConcatenatedHeader,
                                            SourceAddress = SourceAddressReadable,
                                            Source = MessageOrigin,
                                            Message = MessageReadable,
                                        };
                                        // A concatenation header of 0 means an unsegmented
                                        // message; any other value goes through segment
                                        // reassembly, which returns null until every segment is
                                        // present.
                                        if (ConcatenatedHeader == 0)
                                        {
                                            AdminMessageComplete = true;
                                        }
                                        else
                                        {
                                            AdministrativeMessage = HandleReceivedMessageSegment(AdministrativeMessage);
                                            if (AdministrativeMessage != null)
                                            {
                                                AdminMessageComplete = true;
                                            }
                                        }
                                        if (AdminMessageComplete)
                                        {
                                            // Recreated if null, for example after deserialization
                                            // left the field empty.
                                            if (AdminMessages == null)
                                                AdminMessages = new ArrayList();
                                            AdminMessages.Add(AdministrativeMessage);
                                        }
                                    }
                                }
                            }
                        }
                        break;

                    // Any other top-level type ends processing without a reply.
                    default:
                        return;

                    // Payload is a four-byte timestamp followed by nested fixed-length
                    // sub-arguments that run to the end of this argument.
                    case ArgumentTypeStatusPacket:
                        if (ArgumentLen < 4)
                        {
                            return;
                        }
                        NewStatus = new DeviceStatus(Methodes.BigEndianByteArrayToUint32(Message, ArgumentPayloadStartIndex));
                        NewStatus.IpAddress = ClientIpAddress;
                        ArgumentStartIndexInner = ArgumentPayloadStartIndex + 4;
                        // If the newest stored entry is less than 60 seconds older, its
                        // per-channel network, LAC and cell values are copied first; sub-arguments
                        // present in this packet then overwrite them. A new entry at 1000 after
                        // one at 960 inherits; at 1100 it would not.
                        if (DeviceStatusHistory.Count > 0) // reuse values
                        {
                            ExistingStatus = (DeviceStatus)DeviceStatusHistory[DeviceStatusHistory.Count - 1];
                            if ((NewStatus.TimeStamp - ExistingStatus.TimeStamp) < 60)
                            {
                                for (int ChannelIndex = 0; ChannelIndex < Device.WlChannelCount; ChannelIndex++)
                                {
                                    NewStatus.NetworkNumber[ChannelIndex] = ExistingStatus.NetworkNumber[ChannelIndex];
                                    NewStatus.CellLac[ChannelIndex] = ExistingStatus.CellLac[ChannelIndex];
                                    NewStatus.CellId[ChannelIndex] = ExistingStatus.CellId[ChannelIndex];
                                }
                            }
                        }
                        while (ArgumentStartIndexInner < ArgumentPayloadStartIndex + ArgumentLen)
                        {
                            // The stop index is the end of this status argument, so sub-arguments
                            // cannot read past it into the next top-level argument.
                            if (!GetArgumentFromMessage(Message, ArgumentPayloadStartIndex + ArgumentLen, ref ArgumentStartIndexInner, ref ArgumentSecondaryType, ref SecondaryArgumentLen, ref ArgumentPayloadStartIndexInner))
                            {
                                return;
                            }
                            switch (ArgumentSecondaryType)
                            {
                                case ArgumentTypeNetworkNumber:
                                    {
                                        int ChannelIndex = Message[ArgumentPayloadStartIndexInner];
                                        if (ChannelIndex >= Device.WlChannelCount)
                                            return;
                                        // The first byte is the channel index; zeroing it in the
                                        // buffer makes the four-byte read give the remaining three
                                        // bytes, so 01 12 34 56 stores 0x123456 for channel 1.
                                        Message[ArgumentPayloadStartIndexInner] = 0;
                                        NewStatus.NetworkNumber[ChannelIndex] = Methodes.BigEndianByteArrayToUint32(Message, ArgumentPayloadStartIndexInner);
                                    }
                                    break;

                                case ArgumentTypeGeoPosition:
                                    // Two big-endian four-byte values cast to signed int,
                                    // longitude first, then latitude.
                                    NewStatus.GeoPositionLongitude = (int)Methodes.BigEndianByteArrayToUint32(Message, ArgumentPayloadStartIndexInner);
                                    NewStatus.GeoPositionLatitude = (int)Methodes.BigEndianByteArrayToUint32(Message, ArgumentPayloadStartIndexInner + 4);
                                    break;

                                case ArgumentTypeCellLac:
                                    {
                                        int ChannelIndex = Message[ArgumentPayloadStartIndexInner];
                                        if (ChannelIndex >= Device.WlChannelCount)
                                            return;
                                        // The LAC is two bytes after the channel byte, so the
                                        // third byte of the fixed three-byte payload is not read.
                                        NewStatus.CellLac[ChannelIndex] = Methodes.BigEndianByteArrayToUint16(Message, ArgumentPayloadStartIndexInner + 1);
                                    }
                                    break;

                                case ArgumentTypeCellId:
                                    {
                                        int ChannelIndex = Message[ArgumentPayloadStartIndexInner];
                                        if (ChannelIndex >= Device.WlChannelCount)
                                            return;
                                        // The cell ID is four bytes after the channel byte,
                                        // filling the fixed five-byte payload.
                                        NewStatus.CellId[ChannelIndex] = Methodes.BigEndianByteArrayToUint32(Message, ArgumentPayloadStartIndexInner + 1);
                                    }
                                    break;

                                // An unknown sub-argument type drops the whole message, including
                                // any status entry not yet stored.
                                default:
                                    return;
                            }
                        }

                        // An entry with the same timestamp is updated in place and marked
                        // unacknowledged, so the reply below acknowledges it again; this path
                        // exits the switch before LimitHistoryPeriod.
                        i = FindStatus(NewStatus.TimeStamp);
                        if (i >= 0) // eigentlich unmöglich, weil unter verschlüsselter Kommunikation reines Replay ausgeschlossen ist
                        {
                            ExistingStatus = (DeviceStatus)DeviceStatusHistory[i];
                            ExistingStatus.IpAddress = NewStatus.IpAddress;
                            // The arrays are assigned by reference, so the existing entry now
                            // shares the arrays of NewStatus.
                            ExistingStatus.NetworkNumber = NewStatus.NetworkNumber;
                            ExistingStatus.CellLac = NewStatus.CellLac;
                            ExistingStatus.CellId = NewStatus.CellId;
                            ExistingStatus.GeoPositionLongitude = NewStatus.GeoPositionLongitude;
                            ExistingStatus.GeoPositionLatitude = NewStatus.GeoPositionLatitude;
                            ExistingStatus.Acknowledged = false;
                            break;
                        }

                        // Scans back from the newest entry to the first one not newer than the new
                        // status. With timestamps 10, 20, 40 and a new 30, i stops at 1 and the
                        // insert goes at index 2.
                        i = DeviceStatusHistory.Count - 1;
                        while (i >= 0)
                        {
                            ExistingStatus = (DeviceStatus)DeviceStatusHistory[i];
                            if (NewStatus.TimeStamp >= ExistingStatus.TimeStamp)
                                break;
                            --i;
                        }
                        if ((DeviceStatusHistory.Count == 0) || (i == DeviceStatusHistory.Count - 1)) // leer oder neuestes Element
                        {
                            DeviceStatusHistory.Add(NewStatus);
                        }
                        else
                        {
                            if (i < 0) // älter als alle bisherigen Elemente
                            {
                                DeviceStatusHistory.Insert(0, NewStatus);
                            }
                            else
                            {
                                DeviceStatusHistory.Insert(i + 1, NewStatus);
                            }
                        }
                        // Trims after each insertion, so a status older than the retention window
                        // is removed right away.
                        LimitHistoryPeriod();
                        break;
                }
            }

            // Replies when the sequence number is not the expected one, when its top bit is set,
            // or when a message indication needs an ack; in-order status packets without message
            // indications are not answered individually.
            if ((MessageSecondaryType != ExpectedSequenceNumber) || ((MessageSecondaryType & 0x80) != 0) || MessageAvailableIndicationReceived || MessageIndicationReceived)
            {
                byte[] StatusReply = new byte[MessagePayloadMaxLen];
                int SecondaryPayloadLen = 0;
                int ReplyPayloadLen;

                // Walks newest to oldest and acknowledges every unacknowledged entry, including
                // ones from earlier packets that were not yet acked.
                i = DeviceStatusHistory.Count - 1;
                while (i >= 0)
                {
                    NewStatus = (DeviceStatus)DeviceStatusHistory[i];
                    if (NewStatus.Acknowledged == false)
                    {
                        // Stops before the reply buffer overflows; with the three header bytes and
                        // room for the two ack bytes below, at most 334 timestamps fit in
                        // MessagePayloadMaxLen. Entries left unacknowledged here are picked up by
                        // the next reply, since only the ones written are marked acknowledged.
                        if ((3 + SecondaryPayloadLen + 4 + 2) > MessagePayloadMaxLen)
                            break;
                        Methodes.Uint32ToBigEndianByteArray(StatusReply, 3 + SecondaryPayloadLen, NewStatus.TimeStamp);
                        SecondaryPayloadLen += 4;
                        NewStatus.Acknowledged = true;
                    }
                    --i;
                }

                StatusReply[0] = ArgumentTypeStatusPacketAck;
                // The length is always written in the two-byte form that GetArgumentFromMessage
                // decodes: 8 bytes of timestamps become 0x80, 0x08.
                StatusReply[1] = (byte)((SecondaryPayloadLen >> 7) | 0x80);
                StatusReply[2] = (byte)(SecondaryPayloadLen & 0x7f);
                ReplyPayloadLen = 3 + SecondaryPayloadLen;
                // These one-byte ack arguments follow the status ack; the loop above keeps two
                // bytes free for them.
                if (MessageAvailableIndicationReceived)
                {
                    StatusReply[ReplyPayloadLen++] = ArgumentTypeMessageAvailableIndicationAck;
                }
                if (MessageIndicationReceived)
                {
                    StatusReply[ReplyPayloadLen++] = ArgumentTypeMessageIndicationAck;
                }
                SendMessage(StatusReply, ReplyPayloadLen, MessageTypeStatusAck);
                // After a reply the device is expected to restart its numbering at 1; otherwise
                // the counter grows with each in-order packet and wraps from 255 to 0.
                ExpectedSequenceNumber = 1;
            }
            else
            {
                ExpectedSequenceNumber++;
            }
        }

        /// <summary>
        /// Reads one argument starting at MessageStartIndex without reading at or past
        /// MessageStopIndex. On success it sets the type, payload length and payload start, moves
        /// MessageStartIndex to the next argument and returns true. On false, the index fields may
        /// be partly changed and callers stop parsing.
        /// </summary>
        public static bool GetArgumentFromMessage(byte[] Message, int MessageStopIndex, ref int MessageStartIndex, ref byte ArgumentType, ref int ArgumentLen, ref int ArgumentStartIndex)
        {
            if (MessageStartIndex >= MessageStopIndex)
            {
                return false;
            }
            ArgumentType = Message[MessageStartIndex];
            ArgumentStartIndex = MessageStartIndex + 1;

            int LengthFieldLen = 0;
            // Fixed-length and zero-length types carry no length field; every other type has a
            // one- or two-byte length after the type byte.
            switch (ArgumentType)
            {
                case ArgumentTypeGeoPosition:
                    ArgumentLen = ArgumentLenGeoPosition;
                    break;

                case ArgumentTypeNetworkNumber:
                    ArgumentLen = ArgumentLenNetworkNumber;
                    break;

                case ArgumentTypeCellLac:
                    ArgumentLen = ArgumentLenCellLac;
                    break;

                case ArgumentTypeCellId:
                    ArgumentLen = ArgumentLenCellId;
                    break;

                // Flag arguments with no payload.
                case ArgumentTypeConnectIndication:
                case ArgumentTypeConnectIndicationAckRequest:
                case ArgumentTypeDisconnectIndication:
                case ArgumentTypeMessageAvailableIndication:
                    ArgumentLen = 0;
                    break;

                default:
                    if (MessageStartIndex + 1 >= MessageStopIndex)
                    {
                        return false;
                    }
                    ArgumentLen = Message[MessageStartIndex + 1];
                    LengthFieldLen = 1;
                    // A first length byte with its top bit set starts a two-byte length: its low 7
                    // bits are the high part. 0x82 0x05 gives (2 << 7) | 5 = 261.
                    if (ArgumentLen >= 0x80)
                    {
                        if (MessageStartIndex + 2 >= MessageStopIndex)
                        {
                            return false;
                        }
                        ArgumentLen = (ArgumentLen & 0x7f) << 7 | Message[MessageStartIndex + 2];
                        LengthFieldLen = 2;
                    }
                    break;
            }
            // Rejects an argument whose payload would run past the stop index, so callers can read
            // ArgumentLen bytes from ArgumentStartIndex.
            if (MessageStartIndex + (1 + LengthFieldLen + ArgumentLen) > MessageStopIndex)
            {
                return false;
            }
            ArgumentStartIndex = MessageStartIndex + (1 + LengthFieldLen);
            MessageStartIndex = MessageStartIndex + (1 + LengthFieldLen + ArgumentLen);
            return true;
        }

        /// <summary>
        /// Lets up to eight consumers, one bit each in Reported, each see the newest status once.
        /// It returns true and sets the timestamp the first time a consumer asks about the newest
        /// entry, and false after that until the entry changes or its bits are cleared. An empty
        /// history returns true with TimestampValid false.
        /// </summary>
        public bool NewDeviceStatusReceived(byte Reported, ref DateTime Timestamp, ref bool TimestampValid)
        {
            int HistoryIndex;

            HistoryIndex = DeviceStatusHistory.Count - 1;
            if (HistoryIndex >= 0)
            {
                DeviceStatus StatusElement = (DeviceStatus)DeviceStatusHistory[HistoryIndex];
                if ((StatusElement.Reported & Reported) == 0)
                {
                    Timestamp = StatusElement.GetTimestamp();
                    TimestampValid = true;
                    StatusElement.Reported |= Reported;
                    return true;
                }
            }
            else
            {
                TimestampValid = false;
                return true;
            }
            return false;
        }

        private void SetNewDeviceStatusReceived()
        {
            int HistoryIndex;

            HistoryIndex = DeviceStatusHistory.Count - 1;
            if (HistoryIndex >= 0)
            {
                DeviceStatus StatusElement = (DeviceStatus)DeviceStatusHistory[HistoryIndex];
                // Setting and then toggling bits 0 and 1 clears them, so the first two consumer
                // bits report the newest entry as new again.
                StatusElement.Reported |= 3;
                StatusElement.Reported ^= 3;
            }
        }

        /// <summary>
        /// Linear search for an entry with exactly this timestamp; returns -1 if there is none.
        /// </summary>
        private int FindStatus(uint Timestamp)
        {
            for (int i = 0; i < DeviceStatusHistory.Count; i++)
            {
                DeviceStatus StatusElement = (DeviceStatus)DeviceStatusHistory[i];
                if (StatusElement.TimeStamp == Timestamp)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Index 0 is the oldest entry; an index at or past the count returns null.
        /// </summary>
        public DeviceStatus GetIndexedDeviceStatus(int Index)
        {
            if (Index < DeviceStatusHistory.Count)
                return (DeviceStatus)DeviceStatusHistory[Index];
            return null;
        }
        /// <summary>
        /// Starts a newest-first walk by resetting StatusOutputPointer; GetNextDeviceStatus then
        /// steps back one entry per call.
        /// </summary>
        public DeviceStatus GetLastDeviceStatus()
        {
            if (DeviceStatusHistory.Count > 0)
            {
                DeviceStatus StatusElement = (DeviceStatus)DeviceStatusHistory[DeviceStatusHistory.Count - 1];
                this.StatusOutputPointer = 0;
                return StatusElement;
            }
            return null;
        }

        public DeviceStatus GetNextDeviceStatus()
        {
            int HistoryIndex;

            // With 5 entries, the first call after GetLastDeviceStatus returns index 3, then 2, 1,
            // 0, and then null.
            HistoryIndex = DeviceStatusHistory.Count - 1 - StatusOutputPointer - 1;
            if (HistoryIndex >= 0)
            {
                DeviceStatus StatusElement = (DeviceStatus)DeviceStatusHistory[HistoryIndex];
                StatusOutputPointer++;
                return StatusElement;
            }
            return null;
        }

        /// <summary>
        /// Drops entries from the front of the history while their timestamp, in seconds since
        /// 2000-01-01, is older than the configured window; this relies on the ascending order.
        /// </summary>
        private void LimitHistoryPeriod()
        {
            DeviceStatus Status;
            DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0);
            DateTime Now = DateTime.Now;
            TimeSpan Elapsed = Now - Epoch;
            if (Settings.HistoryPeriodHours == 0)
                Settings.HistoryPeriodHours = DefaultHistoryPeriodHours;

            // Seconds elapsed since 2000-01-01 at the current local time, minus the window. With
            // the 2-hour default the limit is now minus 7200.
            uint StartLimit = (uint)(Elapsed.Ticks / TimeSpan.TicksPerSecond - Settings.HistoryPeriodHours * 60 * 60);
            while (DeviceStatusHistory.Count > 0)
            {
                Status = (DeviceStatus)DeviceStatusHistory[0];
                if (Status.TimeStamp >= StartLimit)
                    break;
                DeviceStatusHistory.RemoveAt(0);
                // Each removal clears the report bits of the current newest entry, so consumers
                // are told again about the newest status.
                SetNewDeviceStatusReceived();
            }
        }

        public int GetDeviceStatusHistoryLength()
        {
            return DeviceStatusHistory.Count;
        }


        public void ClearHistory()
        {
            DeviceStatusHistory.Clear();
        }

        /// <summary>
        /// Reads the first stored message; the high nibble of the source byte is the channel and
        /// the low nibble is the SIM, so 0x12 gives channel 1, SIM 2.
        /// </summary>
        public string GetLatestMessageSourceChannel()
        {
            if ((AdminMessages != null) && (AdminMessages.Count > 0))
            {
                AdminMessage Message = (AdminMessage)AdminMessages[0];
                if (Message.Source == MessageSourceSimManager)
                    return "SIM Verwaltung";
                int WlChannel = Message.Source >> 4;
                int Sim = Message.Source & 0xf;
                return "Kanal " + WlChannel + " SIM " + Sim;
            }

            return "";
        }

        /// <summary>
        /// All getters in this group return an empty string when no message is stored.
        /// </summary>
        public string GetLatestMessageSourceAddress()
        {
            if ((AdminMessages != null) && (AdminMessages.Count > 0))
            {
                AdminMessage Message = (AdminMessage)AdminMessages[0];
                return Message.SourceAddress;
            }

            return "";
        }

        public string GetLatestMessageTimestampString()
        {
            if ((AdminMessages != null) && (AdminMessages.Count > 0))
            {
                AdminMessage Message = (AdminMessage)AdminMessages[0];
                // The stored timestamp is converted by Methodes.ImportGarnovoTimestamp before
                // being formatted.
                return Methodes.ImportGarnovoTimestamp(Message.Timestamp).ToString();
            }

            return "";
        }

        public string GetLatestMessage()
        {
            if ((AdminMessages != null) && (AdminMessages.Count > 0))
            {
                AdminMessage Message = (AdminMessage)AdminMessages[0];
                return Message.Message;
            }

            return "";
        }

        /// <summary>
        /// Removes the message that the getters above show, so the next stored one moves to index
        /// 0; always returns an empty string.
        /// </summary>
        public string DeleteLatestMessage()
        {
            if ((AdminMessages != null) && (AdminMessages.Count > 0))
            {
                AdminMessages.RemoveAt(0);
            }

            return "";
        }

        /// <summary>
        /// True while at least one administrative message is stored.
        /// </summary>
        public bool GetDeviceAlert()
        {
            return ((AdminMessages != null) && (AdminMessages.Count > 0));
        }

        /// <summary>
        /// Stores one segment and tries to rebuild its full message. It returns the combined
        /// message with header 0 once every segment of the group is present, and null otherwise.
        /// The header is read as bits 16 to 23 for a group value, bits 8 to 15 for the segment
        /// count and bits 0 to 7 for the segment number; 0x00070301 is segment 1 of 3 in group
        /// 0x0703.
        /// </summary>
        private AdminMessage HandleReceivedMessageSegment(AdminMessage MessageSegment)
        {
            uint MessageSegmentCount;
            string CompleteMessage = "";

            MessageSegmentCount = (MessageSegment.ConcatenatedHeader >> 8) & 0xff;

            if (AdminMessageSegments == null)
                AdminMessageSegments = new ArrayList();

            // if message segment has already been received, discard it from processing
            for (int i = AdminMessageSegments.Count - 1; i >= 0; i--)
            {
                // An identical resend of a stored segment returns null, so it cannot complete or
                // duplicate a message.
                AdminMessage Segment = (AdminMessage)AdminMessageSegments[i];
                if ((Segment.ConcatenatedHeader == MessageSegment.ConcatenatedHeader) &&
                    (Segment.Source == MessageSegment.Source) &&
                    (Segment.SourceAddress == MessageSegment.SourceAddress) &&
                    (Segment.Timestamp == MessageSegment.Timestamp) &&
                    (Segment.Message == MessageSegment.Message))
                {
                    return null;
                }
            }

            // if there already exists a message segment, keep only that one
            for (int i = AdminMessageSegments.Count - 1; i >= 0; i--)
            {
                AdminMessage Segment = (AdminMessage)AdminMessageSegments[i];
                if ((Segment.ConcatenatedHeader == MessageSegment.ConcatenatedHeader) &&
                    (Segment.Source == MessageSegment.Source))
                {
                    // The same header and source with different content means the sender started
                    // over, so every pending segment from that source is discarded.
                    for (i = AdminMessageSegments.Count - 1; i >= 0; i--)
                    {
                        Segment = (AdminMessage)AdminMessageSegments[i];
                        if (Segment.Source == MessageSegment.Source)
                        {
                            AdminMessageSegments.RemoveAt(i);
                        }
                    }
                    break;
                }
            }

            AdminMessageSegments.Add(MessageSegment);
            // Tries segment numbers 1 through the count in order and appends each matching text,
            // so the pieces join in number order whatever order they arrived in.
            for (uint SegmentId = 1; SegmentId <= MessageSegmentCount; SegmentId++)
            {
                int i;
                for (i = 0; i < AdminMessageSegments.Count; i++)
                {
                    AdminMessage Segment = (AdminMessage)AdminMessageSegments[i];
                    // A segment must match the group and count bits, the source byte and the
                    // source address; a stored segment from another group of the same source does
                    // not count.
                    if (((Segment.ConcatenatedHeader & 0x00ffff00) == (MessageSegment.ConcatenatedHeader & 0x00ffff00)) &&
                        (Segment.Source == MessageSegment.Source) &&
                        (Segment.SourceAddress == MessageSegment.SourceAddress) &&
                        ((Segment.ConcatenatedHeader & 0xff) == SegmentId))
                    {
                        CompleteMessage += Segment.Message;
                        break;
                    }
                }
                // A missing segment number ends the attempt; the new segment stays stored for a
                // later retry.
                if (i >= AdminMessageSegments.Count)
                {
                    return null;
                }
            }

            // if message segment has been completed, delete all message segments of this source
            for (int i = AdminMessageSegments.Count - 1; i >= 0; i--)
            {
                AdminMessage Segment = (AdminMessage)AdminMessageSegments[i];
                if (Segment.Source == MessageSegment.Source)
                {
                    AdminMessageSegments.RemoveAt(i);
                }
            }

            // The returned object is the segment just received, now holding the full text and
            // header 0, and it is added to AdminMessages by the caller.
            MessageSegment.Message = CompleteMessage;
            MessageSegment.ConcatenatedHeader = 0;

            return MessageSegment;
        }



        /// <summary>
        /// Drops messages from the front of AdminMessages while their timestamp is older than the
        /// configured lifetime, measured in seconds since 2000-01-01.
        /// </summary>
        private void CheckAdminMessagesLifetime()
        {
            AdminMessage Message;
            DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0);
            DateTime Now = DateTime.Now;
            TimeSpan Elapsed = Now - Epoch;

            if (Settings.MessageLifetimeDays == 0)
                Settings.MessageLifetimeDays = DefaultMessageLifetimeDays;
            // With the 7-day default the limit is the current seconds count minus 604800.
            uint StartLimit = (uint)(Elapsed.Ticks / TimeSpan.TicksPerSecond - Settings.MessageLifetimeDays * 60 * 60 * 24);
            if (AdminMessages != null)
            {
                // Stops at the first message still within the lifetime, because messages are
                // stored in arrival order.
                while (AdminMessages.Count > 0)
                {
                    Message = (AdminMessage)AdminMessages[0];
                    if (Message.Timestamp >= StartLimit)
                        break;
                    AdminMessages.RemoveAt(0);
                    // Each removal clears the newest history entry's first two report bits, as
                    // history trimming does.
                    SetNewDeviceStatusReceived();
                }
            }
        }

        /// <summary>
        /// Time of the last full lifetime pass, in DateTime ticks, shared by all devices.
        /// </summary>
        static private long LastLifetimeCheckTicks;

        /// <summary>
        /// Called from outside as often as it likes; at most once a minute it trims messages and
        /// history for every registered device.
        /// </summary>
        static public void CheckLifetimes()
        {
            long Now, Difference;
            Now = DateTime.Now.Ticks;
            Difference = Now - LastLifetimeCheckTicks;
            // Checks run at most once a minute. The first call always runs, since the last-check
            // time starts at 0.
            if (Difference > TimeSpan.TicksPerMinute)
            {
                foreach (Device device in Device.DeviceList)
                {
                    device.CheckAdminMessagesLifetime();
                    device.LimitHistoryPeriod();
                }
                    LastLifetimeCheckTicks = DateTime.Now.Ticks;
            }
        }

        /// <summary>
        /// Reads Count directly, so it needs AdminMessages to be non-null, unlike the getters
        /// above.
        /// </summary>
        public bool AdminMessagesPresent()
        {
            return AdminMessages.Count > 0;
        }

        public bool HistoryPresent()
        {
            return DeviceStatusHistory.Count > 0;
        }
    }

    /// <summary>
    /// Pairs a UdpClient with a remote endpoint so both can travel as one value.
    /// </summary>
    struct UdpState
    {
        public System.Net.Sockets.UdpClient Client;
        public System.Net.IPEndPoint Endpoint;
    }
}
