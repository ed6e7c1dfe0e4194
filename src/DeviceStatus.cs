/*
 * Serializable snapshot of a device's reported state, with one network, LAC and cell entry per
 * channel.
 */
namespace JalraRa
{
    using System;

    [Serializable]
    public class DeviceStatus
    {
        public uint TimeStamp;
        public string IpAddress;
        public uint[] NetworkNumber = new uint[Device.WlChannelCount];
        public ushort[] CellLac = new ushort[Device.WlChannelCount];
        public uint[] CellId = new uint[Device.WlChannelCount];
        /// <summary>
        /// Both coordinates are in millionths of a degree, as the main window's Degrees method
        /// divides them by one million.
        /// </summary>
        public int GeoPositionLongitude;
        public int GeoPositionLatitude;
        public bool Acknowledged;
        public byte Reported;

        public DeviceStatus(uint TimeStamp)
        {
            this.TimeStamp = TimeStamp;
        }

        public DateTime GetTimestamp()
        {
            return Methodes.ImportGarnovoTimestamp(TimeStamp);
        }
    }
}
