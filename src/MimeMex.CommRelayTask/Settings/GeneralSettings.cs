namespace MimeMex.CommRelayTask.Settings
{
    /// <summary>
    /// Comm Relay Task settings: the NIC (MAC address, empty for the first address) and port of each side.
    /// </summary>
    public class GeneralSettings
    {
        public bool Used { get; set; }
        /// <summary>
        /// Compared exactly with PhysicalAddress.ToString, e.g. "001122AABBCC", so separators or
        /// lower case never match.
        /// </summary>
        public string UDPNIC { get; set; }
        public int UDPPort { get; set; }
        public string TCPNIC { get; set; }
        public int TCPPort { get; set; }
        public int TCPMaxConn { get; set; }
    }
}
