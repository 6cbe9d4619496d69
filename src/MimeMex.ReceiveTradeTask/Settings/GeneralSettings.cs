namespace MimeMex.ReceiveTradeTask.Settings
{
    /// <summary>
    /// Receive Trade Task settings: the NIC (MAC address, empty for the first address) and UDP port trades arrive on.
    /// </summary>
    public class GeneralSettings
    {
        /// <summary>
        /// Only a flag; nothing in this class acts on it.
        /// </summary>
        public bool Used { get; set; }
        public string NIC { get; set; }
        public int UDPPort { get; set; }
    }
}
