using System;
namespace YahooPlugin
{
    /// <summary>
    /// Decoded frame header. length is the payload size, not counting the 20 header bytes.
    /// </summary>
    public struct YahooHeader
    {
        public string packetID;
        public Enums.Version version;
        public ushort length;
        public Enums.ServiceType serviceType;
        public Enums.Status status;
        public byte[] sessionID;

        /// <summary>
        /// Resets the identity fields to defaults. length and sessionID are left as they are.
        /// </summary>
        public void SetHeader()
        {
            this.packetID = "YMSG";
            this.version = Enums.Version.Fifteen;
            this.serviceType = Enums.ServiceType.Auth;
            this.status = Enums.Status.Available;
        }
    }
}
