/*
 * Serializable record of one device message: timestamps, sender, source and text.
 */
namespace JalraRa
{
    using System;

    [Serializable]
    public class AdminMessage
    {
        public uint Timestamp;
        public uint ConcatenatedHeader;
        public string SourceAddress;
        public byte Source;
        public string Message;
    }
}
