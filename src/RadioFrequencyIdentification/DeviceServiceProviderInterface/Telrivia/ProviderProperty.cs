namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// Sato printer property structure, every printer has the same property structure
    /// </summary>
    public class ProviderProperty
    {
        /// <summary>
        /// Defaults for one printer; fields are set directly after construction.
        /// </summary>
        public ProviderProperty()
        {
        }
        /// <summary>
        /// manufacturer information
        /// </summary>
        
        public string vendor = "SATO";
        /// <summary>
        /// name of this printer
        /// </summary>
        public string name = "";
        /// <summary>
        /// description of this printer
        /// </summary>
        public string description = "";
        /// <summary>
        /// information about the current used software version
        /// </summary>
        public string firmware = "";
        /// <summary>
        /// number of rfid module(internal default as 1), maybe 0, 1 ,or several
        /// </summary>
        public int totalAntennae = 1;
        /// <summary>
        /// running location of the printer
        /// </summary>
        public string location = "";
        /// <summary>
        /// current running time of the printer
        /// </summary>
        public string time = "";
        /// <summary>
        /// the air protocol that printer supports
        /// </summary>
        public string[] airProtocolSupported = new string[0];
        /// <summary>
        /// the air protocol that printer is in use now
        /// </summary>
        public string[] airProtocolInUse = new string[0];
        /// <summary>
        /// the noise level of current reader
        /// </summary>
        public string noiseLevel = "";
        /// <summary>
        /// noise level threshold hold
        /// </summary>
        public string noiseLevelThreshold = "";
        /// <summary>
        /// flag to mark this printer as a source of tags
        /// </summary>
        public bool sourceEnable = true;
        /// <summary>
        /// whether current printer is enable or not
        /// </summary>
        public bool systemEnable = true;
        /// <summary>
        /// max time-out length while printer is working
        /// </summary>
        public int requestTimeout = 8000;
        /// <summary>
        /// tag list buffer limit
        /// </summary>
        public int tagListBuffLimit;
        /// <summary>
        /// the IP address of the printer
        /// </summary>
        public string ipAddress = "";

        /// <summary>
        /// Subnet mask.
        /// </summary>
        public string subnetMask = "";

        /// <summary>
        /// Default Gateway.
        /// </summary>
        public string defaultGateway = "";

        /// <summary>
        /// Dns Server IP address.
        /// </summary>
        public string dnsServer = "";
        
        /// <summary>
        /// host to send host notifications
        /// </summary>
        public string notificationHost;

        /// <summary>
        /// duplicate Elimination Time
        /// </summary>
        public int duplicateEliminationTime;

        /// <summary>
        /// whether to ignore the tags that don't match with the data selector.
        /// </summary>
        public string dataSelector;
        
        /// <summary>
        /// supported connection type
        /// </summary>
        public string[] supportedConnType = new string[]{"TCP"};

        /// <summary>
        /// Port number to which client should connect
        /// </summary>
        public string commandPort = "9100";
    
        /// <summary>
        /// False by default, so a new instance assumes a fixed address.
        /// </summary>
        public bool dhcpEnable;
        
        /// <summary>
        /// Template held as text, starting at "1".
        /// </summary>
        public string currentTemplate = "1";
    }
}
