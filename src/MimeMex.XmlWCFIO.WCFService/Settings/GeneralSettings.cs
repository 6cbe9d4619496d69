namespace MimeMex.XmlWCFIO.Settings
{
    /// <summary>
    /// Xml WCF IO settings (the endpoint itself is in the host's .config).
    /// </summary>
    public class GeneralSettings
    {
        /// <summary>
        /// Only a flag; the address and binding are read from the host configuration.
        /// </summary>
        public bool Used { get; set; }
    }
}
