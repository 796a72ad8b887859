using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// What the provider tells the host about itself before any printer is connected.
    /// </summary>
    public static class SatoProviderMetaData
    {
        public static ProviderInformation ProviderInformation
        {
            get { return new ProviderInformation("Telrivia.SatoPrinterProvider", "Device service provider for networked SATO RFID label printers", "1.0", "SATO"); }
        }

        public static Collection<DeviceCapability> GetProviderCapabilities()
        {
            Collection<DeviceCapability> capabilities = new Collection<DeviceCapability>();
            capabilities.Add(DeviceCapability.AutoDiscovery);
            return capabilities;
        }

        /// <summary>
        /// The provider's own properties with their defaults; the discovery interval is in seconds.
        /// </summary>
        public static Dictionary<PropertyKey, RfidProviderPropertyMetadata> GetProviderPropertyMetadata()
        {
            Dictionary<PropertyKey, RfidProviderPropertyMetadata> metadata = new Dictionary<PropertyKey, RfidProviderPropertyMetadata>();
            metadata.Add(new PropertyKey("General", SatoPrinterDiscoverer.PropertyDiscoveryInterval),
                new RfidProviderPropertyMetadata(typeof(int), "Seconds between two discovery scans", SatoPrinterDiscoverer.DISCOVERY_INTERVAL, true));
            return metadata;
        }

        /// <summary>
        /// The vendor-defined commands, by name, with their descriptions.
        /// </summary>
        public static Dictionary<string, string> GetVendorExtensionsEntityMetadata()
        {
            Dictionary<string, string> commands = new Dictionary<string, string>();
            Hashtable commandList = new CommandVerifier(LoggerFactory.GetLoggerFactory().GetLogger()).GetCommandList();
            foreach (DictionaryEntry command in commandList)
            {
                commands.Add((string)command.Key, (string)command.Value);
            }
            return commands;
        }

        /// <summary>
        /// The property groups every connected printer describes in its metadata.
        /// </summary>
        public static Collection<string> GetDevicePropertyGroupMetadata()
        {
            return new Collection<string>(SatoPrinterProvider.PropertyGroupNames.ToArray());
        }
    }
}
