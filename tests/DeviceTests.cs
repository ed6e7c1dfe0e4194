/*
 * Drives the server through loopback UDP packets built by DevicePackets and checks what lands on
 * the Device objects: the status history and its acknowledgement in the reply, reassembly of
 * segmented admin messages, control indications turned into event lines, rebuilding of the device
 * list, pruning by lifetime, the argument length forms, and when a reply is sent at all. Each test
 * starts from the state TestBase resets and registers device 7 before anything is sent. Results
 * are read straight from the Device fields and getters.
 */
using System;
using System.Reflection;
using JalraRa.DeviceStandIn;
using Xunit;

namespace JalraRa.Tests
{
    public class DeviceTests : TestBase
    {
        [Fact]
        public void StatusReportLandsInHistoryAndIsAcknowledged()
        {
            StartServer();
            Device device = new Device(Identity, "Nord", "pw");
            uint Now = DevicePackets.Now();

            byte[] Reply = SendStatus(Now);

            // The reply is expected as message type 0x42 whose first argument, at byte 4, has type
            // 0x02 and the two length bytes 0x80 0x04, that is (0x80 & 0x7f) << 7 | 4 = 4, room
            // for exactly one timestamp.
            Assert.Equal(new byte[] { 0x42, 0x02, 0x80, 4 }, new[] { Reply[0], Reply[4], Reply[5], Reply[6] });
            // That timestamp, read big-endian from byte 7, is the one just sent, so the reply
            // acknowledges this report.
            Assert.Equal(Now, Methodes.BigEndianByteArrayToUint32(Reply, 7));
            DeviceStatus Status = device.GetLastDeviceStatus();
            // StatusArgument was given channel 1, so network number, LAC and cell ID are read from
            // index 1 of their arrays; the address is the loopback sender's.
            Assert.Equal(new object[] { Now, "127.0.0.1", 26201u, (ushort)4711, 123456u, 13404954, 52520008, true },
                new object[] { Status.TimeStamp, Status.IpAddress, Status.NetworkNumber[1], Status.CellLac[1], Status.CellId[1],
                    Status.GeoPositionLongitude, Status.GeoPositionLatitude, Status.Acknowledged });
        }

        [Fact]
        public void SegmentedMessageIsShownWholeOnceAndDeletingShowsTheNext()
        {
            StartServer();
            Device device = new Device(Identity, "Nord", "pw");
            uint Now = DevicePackets.Now();

            // The header packs reference 5, two segments and segment number 2 as Reference << 16 |
            // Segments << 8 | Number, so the second half arrives first; origin 0x12 holds channel
            // 1 in the high nibble and SIM 2 in the low one.
            byte[] Reply = Send("pw", DevicePackets.MessageTypeStatus, 0x80, DevicePackets.MessageArgument(0x12, Now, 5 << 16 | 2 << 8 | 2, "+49170", "Welt"));
            Assert.Equal(0x3b, Reply[7]);
            // With only half of the text in, no alert is raised yet.
            Assert.False(device.GetDeviceAlert());
            Send("pw", DevicePackets.MessageTypeStatus, 0x80, DevicePackets.MessageArgument(0x12, Now, 5 << 16 | 2 << 8 | 1, "+49170", "Hallo "));
            // Origin 0xa0 with header 0 is an unsegmented message, later shown with the source
            // "SIM Verwaltung".
            Send("pw", DevicePackets.MessageTypeStatus, 0x80, DevicePackets.MessageArgument(0xa0, Now, 0, "5555", "Zweite"));

            // Two entries, not three, because the two segments were joined into one message.
            Assert.Equal(2, device.AdminMessages.Count);
            // Although "Zweite" came in last with the same timestamp, the joined message is the
            // one shown first.
            Assert.Equal(new[] { "Hallo Welt", "Kanal 1 SIM 2", "+49170" },
                new[] { device.GetLatestMessage(), device.GetLatestMessageSourceChannel(), device.GetLatestMessageSourceAddress() });
            device.DeleteLatestMessage();
            // Deleting removes the shown message, so the SIM message moves up.
            Assert.Equal(new[] { "Zweite", "SIM Verwaltung" }, new[] { device.GetLatestMessage(), device.GetLatestMessageSourceChannel() });
        }

        [Fact]
        public void ControlIndicationsAreListedAndAConnectAckRequestIsAnswered()
        {
            StartServer();
            new Device(Identity, "Nord", "pw");

            // One indication carries four arguments back to back: the single bytes 0x21, 0x29 and
            // 0x22 and a 0x31 argument with two payload bytes.
            byte[] Reply = Send("pw", Device.MessageTypeIndication, 0x80, DevicePackets.Concat(new byte[] { 0x21, 0x29 },
                DevicePackets.Argument(0x31, new byte[] { 0x01, 0xa2 }), new byte[] { 0x22 }));

            Assert.Equal(new byte[] { Device.MessageTypeRequest, Device.ArgumentTypeConnectIndicationAck }, new[] { Reply[0], Reply[4] });
            // Each argument yields one event line prefixed with the device name, and the third,
            // from 0x31, prints its payload as upper-case hex.
            Assert.Equal(4, DeviceControl.EventLines.Count);
            Assert.All(DeviceControl.EventLines.ToArray(), Line => Assert.Contains("Nord: ", (string)Line));
            Assert.EndsWith("SIM Status 01 A2", (string)DeviceControl.EventLines[2]);
        }

        [Fact]
        public void RebuildKeepsHistoryAndDropsRemovedDevice()
        {
            Device Kept = new Device(Identity, "Nord", "pw");
            new Device(8, "Süd", "pw");
            Kept.DeviceStatusHistory.Add(new DeviceStatus(DevicePackets.Now()));

            // After StartUpdateDeviceList, re-adding identity 7 keeps the existing object with its
            // history, while device 8, not added again, leaves the list.
            Device.StartUpdateDeviceList();
            new Device(Identity, "Nord", "pw");

            Assert.Equal(new object[] { Kept }, Device.DeviceList.ToArray());
            Assert.Equal(1, Kept.GetDeviceStatusHistoryLength());
        }

        [Fact]
        public void ReaddedDeviceTakesTheNewPassword()
        {
            StartServer();
            Device device = new Device(Identity, "Nord", "pw");
            SendStatus(DevicePackets.Now() - 10);

            Device.StartUpdateDeviceList();
            new Device(Identity, "Süd", "neu");

            // After the rebuild the server decrypts with the new password, the kept object takes
            // the new name, and the earlier status stays beside the new one, giving a length of 2.
            Assert.NotNull(SendStatus(DevicePackets.Now(), Password: "neu"));
            Assert.Equal(new object[] { "Süd", 2 }, new object[] { device.Name, device.GetDeviceStatusHistoryLength() });
        }

        [Fact]
        public void LifetimesDropOldStatusesAndMessages()
        {
            Device device = new Device(Identity, "Nord", "pw");
            uint Now = DevicePackets.Now();
            // TestBase set a two-hour history period and a seven-day message lifetime, so the
            // three-hour status and the eight-day message are past their limits, while the
            // one-hour status and the six-day message stay.
            device.DeviceStatusHistory.Add(new DeviceStatus(Now - 3 * 3600));
            device.DeviceStatusHistory.Add(new DeviceStatus(Now - 3600));
            device.AdminMessages.Add(new AdminMessage() { Timestamp = Now - 8 * 86400 });
            device.AdminMessages.Add(new AdminMessage() { Timestamp = Now - 6 * 86400 });
            typeof(Device).GetField("LastLifetimeCheckTicks", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0L);

            Device.CheckLifetimes();

            Assert.Equal(Now - 3600, device.GetLastDeviceStatus().TimeStamp);
            Assert.Equal(1, device.GetDeviceStatusHistoryLength());
            Assert.Equal(Now - 6 * 86400, ((AdminMessage)device.AdminMessages[0]).Timestamp);
            Assert.Single(device.AdminMessages);
        }

        [Fact]
        public void ArgumentLengthForms()
        {
            byte[] Message = new byte[200];
            Message[0] = 0x05;
            Message[1] = 0x81;
            Message[2] = 0x05;
            int Start = 0, Length = 0, PayloadStart = 0;
            byte Type = 0;

            // Type 0x05 with length bytes 0x81 0x05 gives (0x81 & 0x7f) << 7 | 0x05 = 133 payload
            // bytes after the three header bytes, so the payload starts at 3 and the next argument
            // at 3 + 133 = 136.
            Assert.True(Device.GetArgumentFromMessage(Message, Message.Length, ref Start, ref Type, ref Length, ref PayloadStart));
            Assert.Equal(new[] { 133, 3, 136 }, new[] { Length, PayloadStart, Start });

            Start = 0;
            // With only 100 bytes of message, the 133-byte payload would run past the end, so
            // parsing fails.
            Assert.False(Device.GetArgumentFromMessage(Message, 100, ref Start, ref Type, ref Length, ref PayloadStart));
            Message[0] = 0x21;
            // Type 0x21 is expected in the one-byte form with no length field, so a one-byte
            // message is enough and the next argument starts at 1.
            Assert.True(Device.GetArgumentFromMessage(Message, 1, ref Start, ref Type, ref Length, ref PayloadStart));
            Assert.Equal(new[] { 0, 1 }, new[] { Length, Start });
        }

        [Fact]
        public void HistoryStaysSortedWhenReportsArriveOutOfOrder()
        {
            StartServer();
            Device device = new Device(Identity, "Nord", "pw");
            uint Now = DevicePackets.Now();

            // Sent newest, oldest, middle; the history still walks from newest to oldest, and
            // GetNextDeviceStatus gives null past the last entry.
            SendStatus(Now - 100);
            SendStatus(Now - 300);
            SendStatus(Now - 200);

            Assert.Equal(Now - 100, device.GetLastDeviceStatus().TimeStamp);
            Assert.Equal(Now - 200, device.GetNextDeviceStatus().TimeStamp);
            Assert.Equal(Now - 300, device.GetNextDeviceStatus().TimeStamp);
            Assert.Null(device.GetNextDeviceStatus());
        }

        [Fact]
        public void ReplyComesWhenTheSequenceBreaksOrAsksForIt()
        {
            StartServer();
            Device device = new Device(Identity, "Nord", "pw");
            uint Now = DevicePackets.Now();

            // Sequences 1 and 2 follow in order and bring no reply within half a second.
            Assert.Null(SendStatus(Now - 3, 1, Timeout: 500));
            Assert.Null(SendStatus(Now - 2, 2, Timeout: 500));
            // The jump to 5 breaks the sequence and a reply comes: its length 12 holds three
            // timestamps at bytes 7, 11 and 15, the third being the oldest, Now - 3.
            byte[] Reply = SendStatus(Now - 1, 5);
            Assert.Equal(12, Reply[6]);
            Assert.Equal(Now - 3, Methodes.BigEndianByteArrayToUint32(Reply, 15));
            // Going from 5 back to 1 brings no reply, so Now stays unacknowledged and the reply
            // asked for with 0x82 carries two timestamps, length 8.
            Assert.Null(SendStatus(Now, 1, Timeout: 500));
            Assert.Equal(8, SendStatus(Now + 1, 0x82)[6]);

            // A full reply still has room for the ack of a message indication.
            for (uint i = 335; i > 0; i--)
                device.DeviceStatusHistory.Insert(0, new DeviceStatus(Now - 100 - i));
            // The 335 extra statuses are put in front of the history; the reply's length bytes
            // 0x8a 0x38 give (0x0a << 7) | 0x38 = 1336, that is 334 timestamps, and the last byte
            // 0x39 follows them as the answer to the 0x38 argument.
            Reply = Send("pw", DevicePackets.MessageTypeStatus, 0x80, new byte[] { 0x38 });
            Assert.Equal(new byte[] { 0x8a, 0x38, 0x39 }, new[] { Reply[5], Reply[6], Reply[Reply.Length - 1] });
        }
    }
}
