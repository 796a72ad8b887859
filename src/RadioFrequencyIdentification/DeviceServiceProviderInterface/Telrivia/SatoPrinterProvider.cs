/*
 * Device provider that exposes discovered network printers as devices. Init must come first,
 * because the logger, the property table, the discoverer and the static connection and
 * notification managers are set only there. Provider properties start from metadata defaults, and
 * init parameters are laid over them. Discovery calls are passed on to the discoverer, and each
 * new printer it reports becomes a DiscoveryEvent carrying a TCP connection to the printer's IP
 * address. GetDevice returns one cached SatoPrinter per connection string, and Shutdown tears the
 * discoverer and managers down once.
 */
using System;
using System.IO.SensorServices.Rfid.Client;
using System.Collections.Generic;
using Microsoft.SensorServices.Rfid.Utilities;
using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    public class SatoPrinterProvider : DeviceProvider, IDisposable
    {
        private Microsoft.SensorServices.Rfid.Dspi.ProviderInformation providerInfo;
        private Microsoft.SensorServices.Rfid.Utilities.ILogger logger;
        private volatile bool alive;
        /// <summary>
        /// Filled lazily by PropertyGroupNames.
        /// </summary>
        private static List<string> propertyGroupNames = new List<string>();
        /// <summary>
        /// Keyed by ConnectionInformation.ToString() and created on first use by DeviceCache.
        /// </summary>
        private Dictionary<string, PhysicalDeviceProxy> deviceCache;
        private SatoPrinterDiscoverer discoverer;
        /// <summary>
        /// Static, so every provider instance shares the managers created by the latest Init.
        /// </summary>
        internal static NotificationsManager notificationsManager;
        internal static ConnectionManager connectionManager;

        public override event EventHandler<DiscoveryEventArgs> DiscoveryEvent;
        public override event EventHandler<NotificationEventArgs> ProviderNotificationEvent;
        /// <summary>
        /// Static table of the current provider property values, rebuilt by each Init;
        /// SetProviderProperty and GetProviderProperty accept only keys already in it.
        /// </summary>
        private static Dictionary<PropertyKey, object> providerPropertyValues;

        public SatoPrinterProvider()
        {
        }


        public static ProviderMetadata GetProviderMetadata()
        {
            return new ProviderMetadata(
                SatoProviderMetaData.ProviderInformation,
                SatoProviderMetaData.GetProviderCapabilities(),
                SatoProviderMetaData.GetProviderPropertyMetadata(),
                SatoProviderMetaData.GetVendorExtensionsEntityMetadata(),
                SatoProviderMetaData.GetDevicePropertyGroupMetadata());
        }



        /// <summary>
        /// Returns the same SatoPrinter for every call with an equal connection string, creating
        /// and caching it on the first call. Failures are logged together with the inner exception
        /// message and then rethrown.
        /// </summary>
        public override PhysicalDeviceProxy GetDevice(ConnectionInformation connectionInformation)
        {
            logger.Info("GetDevice called for connection {0}", connectionInformation.ToString());
            string connectionInformationString = connectionInformation.ToString();
            PhysicalDeviceProxy devicetoReturn = null;
            try
            {
                logger.Info("Search for the device from the device cache");
                if (!this.DeviceCache.TryGetValue(connectionInformationString, out devicetoReturn))
                {
                    logger.Info("Device not found in the device cache");
                    // The new device receives the provider's logger, and it is added to the cache
                    // only if construction succeeds.
                    devicetoReturn = new SatoPrinter(connectionInformation, this.logger);
                    this.DeviceCache.Add(connectionInformationString, devicetoReturn);
                }
                else
                {
                    logger.Info("Device found in the device cache");
                }


                return devicetoReturn;
            }
            catch (Exception err)
            {
                logger.Info("GetDevice threw an exception: {0}", err.Message);
                if (err.InnerException != null)
                {
                    logger.Info("\t\tInner exception from exception thrown by GetDevice: {0}", err.InnerException.Message);
                }
                throw err;
            }

        }

        public override void Init(RfidProviderContext providerContext, string providerName,
            PropertyProfile providerInitParameters)
        {
            this.logger = providerContext.Logger;
            this.logger.Info("SatoPrinterProvider.Init called. Provider name : " + providerName);

            // Stored statically because newPrinterDiscovered puts it into the
            // ConnectionInformation of each discovered device.
            SatoPrinterProvider.providerName = providerName;
            this.alive = true;

            string hostId = "";
            // Must run before GetDiscovererInterval below, which reads the property table this
            // call builds.
            this.InitProviderProperties(providerInitParameters);
            if (providerContext != null)
            {
                object hostIdObject;
                if (providerContext.ContextObjects.TryGetValue("host id", out hostIdObject))
                {
                    hostId = (string)hostIdObject;
                }
            }

            // The interval comes from the General/Discovery Interval property and is in seconds,
            // which is how the discoverer measures it.
            this.discoverer = new SatoPrinterDiscoverer(logger, this.GetDiscovererInterval());
            logger.Info("Init method called with HostId {0} Number of parameters {1}", hostId, (providerInitParameters == null ? 0 : providerInitParameters.Count).ToString());
            connectionManager = new ConnectionManager(new SatoDeviceInformationComparer(), logger);
            notificationsManager = new NotificationsManager(connectionManager);
            // Notifications from reader layers reach the matching SatoPrinter through
            // notificationEventDespatcher.
            notificationsManager.NotificationEvent += this.notificationEventDespatcher;
        }

        public override void SetProviderProperty(EntityProperty property)
        {
            PropertyKey key = property.Key;
            // Keys come from the metadata and init parameters loaded in InitProviderProperties,
            // and any other key throws. A known key takes the new value as given, with no type
            // check.
            if (!SatoPrinterProvider.providerPropertyValues.ContainsKey(key))
            {
                throw new RfidProviderException(
                    "This {0} groupname/ {1} propertyname is not supported by the provider",
                    "", new object[2] { property.Key.GroupName, property.Key.PropertyName });
            }
            SatoPrinterProvider.providerPropertyValues[key] = property.PropertyValue;
        }

        /// <summary>
        /// The sender is the device that the notifications manager looked up for the reader layer.
        /// It is cast to SatoPrinter, so it has to be one.
        /// </summary>
        private void notificationEventDespatcher(Object receivingReader, NotificationEventArgs e)
        {
            if (receivingReader != null)
                ((SatoPrinter)receivingReader).raiseNotificationEvent(e);
        }

        private void responseEventDespatcher(Object receivingReader, ResponseEventArgs e)
        {
            if (receivingReader != null)
                ((SatoPrinter)receivingReader).raiseCommandEvent(e);
        }

        private int GetDiscovererInterval()
        {
            PropertyKey discovererIntervalPropKey = new PropertyKey("General", "Discovery Interval");
            // The stored value is unboxed straight to int, so a value of any other type throws
            // InvalidCastException.
            return (int)this.GetProviderProperty(discovererIntervalPropKey);
        }
        private object GetProviderProperty(PropertyKey propKey)
        {
            if (!SatoPrinterProvider.providerPropertyValues.ContainsKey(propKey))
            {
                throw new RfidProviderException(
                    "This {0} groupname/ {1} propertyname is not supported by the provider",
                    "", new object[2] { propKey.GroupName, propKey.PropertyName });
            }
            return SatoPrinterProvider.providerPropertyValues[propKey];
        }

        public override void Shutdown()
        {
            this.logger.Info("Shutdown called");
            // The alive flag makes a second Shutdown do nothing, including one called from
            // Dispose.
            if (this.alive)
            {
                // Stops a discovery still running, so no printer is reported after Shutdown.
                this.discoverer.Dispose();
                connectionManager.Dispose();
                notificationsManager.Dispose();
                this.alive = false;
                this.logger.Info("Provider was shutdown");
                LoggerFactory.GetLoggerFactory().Dispose();
            }
        }

        private void InitProviderProperties(PropertyProfile providerInitParameters)
        {
            this.logger.Info("InitProviderProperties called");
            SatoPrinterProvider.providerPropertyValues = new Dictionary<PropertyKey, object>();
            Dictionary<PropertyKey, RfidProviderPropertyMetadata> providerPropMetadataCollection = SatoProviderMetaData.GetProviderPropertyMetadata();
            foreach (PropertyKey propKey in providerPropMetadataCollection.Keys)
            {
                // A key whose metadata is null is still added, with a null value, so that it can
                // be set later.
                if (providerPropMetadataCollection[propKey] != null)
                {
                    SatoPrinterProvider.providerPropertyValues.Add(propKey, providerPropMetadataCollection[propKey].DefaultValue);
                }
                else
                {
                    SatoPrinterProvider.providerPropertyValues.Add(propKey, null);
                }
            }

            if (providerInitParameters != null)
            {
                // Init parameters overwrite the defaults and may also add keys absent from the
                // metadata, which SetProviderProperty then accepts.
                foreach (PropertyKey key in providerInitParameters.Keys)
                {
                    SatoPrinterProvider.providerPropertyValues[key] = providerInitParameters[key];
                }
            }
        }

        public override void StartDiscovery()
        {
            this.logger.Info("StartDiscovery called");
            try
            {
                // Removing the handler before adding it leaves exactly one subscription, however
                // many times StartDiscovery is called.
                this.discoverer.PrinterDiscovered -= new PrinterDiscovered(newPrinterDiscovered);
            }
            catch
            {
            }

            this.discoverer.PrinterDiscovered += new PrinterDiscovered(newPrinterDiscovered);
            this.discoverer.StartDiscovery();
        }

        public override void StopDiscovery()
        {
            this.logger.Info("StopDiscovery called");
            this.discoverer.StopDiscovery();
        }

        public override void TriggerDiscovery()
        {
            this.logger.Info("TriggerDiscovery called");
            // Blocks until the discoverer finishes one scan and then stops it; it returns at once
            // if discovery is already running.
            this.discoverer.TriggerDiscovery(1);
        }
        private Dictionary<string, PhysicalDeviceProxy> DeviceCache
        {
            get
            {
                if (this.deviceCache == null)
                {
                    this.deviceCache = new Dictionary<string, PhysicalDeviceProxy>();
                }
                return this.deviceCache;
            }
            set
            {
                this.deviceCache = value;
            }
        }
        internal static List<string> PropertyGroupNames
        {
            get
            {
                // Filled with the four group names on first read; the same shared list is returned
                // on every call.
                if (propertyGroupNames.Count == 0)
                {
                    propertyGroupNames.Add("General");
                    propertyGroupNames.Add("RF");
                    propertyGroupNames.Add("Command");
                    propertyGroupNames.Add("Network");
                }
                return propertyGroupNames;
            }
        }
        private static string providerName = "";

        internal void newPrinterDiscovered(PrinterInfo printerInfo)
        {
            DeviceInformation deviceInfo = null;
            // Each printer is reached over TCP at its discovered IP address, on port 9100.
            TcpTransportSettings network = new TcpTransportSettings(printerInfo.ipAddress.ToString(), 9100);
            // The MAC address, in the dash-separated form the discoverer stores, becomes the
            // device id. The connection carries the provider name set in Init, and no further
            // device properties are attached.
            deviceInfo = new DeviceInformation(printerInfo.macAddress, new ConnectionInformation(providerName, network), null);
            PropertyProfile props = new PropertyProfile();
            DiscoveryEventArgs args = new DiscoveryEventArgs(deviceInfo, props);

            logger.Info("New printer found. Name : {0}, Type : {1}, Mac addr : {2}, Ip addr : {3}",
                    printerInfo.printerName, printerInfo.printerType, printerInfo.macAddress, printerInfo.ipAddress.ToString());

            // Runs on the discoverer's thread while it holds its printer table lock.
            this.raiseDiscoveryEvent(args);
        }

        internal void raiseDiscoveryEvent(DiscoveryEventArgs args)
        {
            // Nothing is logged or raised when no handler is attached.
            if (this.DiscoveryEvent != null)
            {
                logger.Info("Raise discovery event {0}", args.ToString());
                this.DiscoveryEvent(this, args);
            }
        }
        public void Dispose()
        {
            this.Shutdown();
        }
    }
}
