/*
 * Declares ParameterAttribute, which wraps one ParameterProperty record (name, description, data
 * type, possible values, optional flag and condition, length bounds), and SatoPrinter, a physical
 * device proxy for a printer reached over TCP. SatoPrinter passes its work to a
 * SatoPrinterCommLayer that SetupConnection creates and registers with SatoPrinterProvider's
 * shared connection and notification managers. Those managers decide whether HasConnection holds
 * and whether IsConnectionAlive succeeds, and they release what Close releases. Commands go
 * through SendMessage, which runs them through BaseCommand under a lock on the printer and reports
 * the outcome on CmdResponseEvent. Capabilities, sources and grouped property metadata are filled
 * in by SetupConnection, so the expected order is to construct, call SetupConnection, use the
 * printer, then call Close or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Management;
using Microsoft.SensorServices.Rfid.Utilities;
using Microsoft.SensorServices.Rfid.Dspi;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// This is an implementation of the ParameterAttribute attribute class.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class ParameterAttribute : Attribute
    {
        #region Private Data
        /// <summary>
        /// Each constructor below replaces this default instance, so an attribute built through
        /// them never exposes it.
        /// </summary>
        private ParameterProperty parameter = new ParameterProperty();
        #endregion

        #region ParameterAttribute Constructors
        /// <summary>
        /// Marks the parameter as required with no length limits, so MinLength and MaxLength stay
        /// 0.
        /// </summary>
        public ParameterAttribute(string paramName, string description, string dataType, string values)
        {
            parameter = new ParameterProperty(paramName, description, dataType, values);
        }

        /// <summary>
        /// Same as the four-argument form, but the two bounds are stored as given; for example, 1
        /// and 20 give MinLength 1 and MaxLength 20.
        /// </summary>
        public ParameterAttribute(string paramName, string description, string dataType, string values, int minLength, int maxLength)
        {
            parameter = new ParameterProperty(paramName, description, dataType, values, minLength, maxLength);
        }

        /// <summary>
        /// For a parameter that may be left out. The condition text is stored as given, and both
        /// lengths stay 0.
        /// </summary>
        public ParameterAttribute(string paramName, string description, string dataType, bool optional, string optionalCondition, string values)
        {
            parameter = new ParameterProperty(paramName, description, dataType, optional, optionalCondition, values);
        }

        /// <summary>
        /// Builds the same ParameterProperty as the six-argument constructor from its first six
        /// arguments.
        /// </summary>
        public ParameterAttribute(string paramName, string description, string dataType, string values, int minLength, int maxLength, Delegate a)
        {
            parameter = new ParameterProperty(paramName, description, dataType, values, minLength, maxLength);
        }
        #endregion

        #region ParameterAttribute Public Property

        /// <summary>
        /// Returns the same mutable ParameterProperty instance each time, so a setter called
        /// through it changes what every later reader of this attribute sees.
        /// </summary>
        public ParameterProperty Parameter
        {
            get { return parameter; }
        }
        #endregion

        /// <summary>
        /// This is an implementation of the parameter useful for the ParameterAttribute.
        /// </summary>
        public class ParameterProperty
        {
            #region  Private Data
            /// <summary>
            /// Has no initializer, so the value stays null until a constructor assigns it. Every
            /// constructor shown assigns it.
            /// </summary>
            private string possibleValues;
            private bool optional;
            private int minLength;
            private int maxLength;
            private string name = "";
            private string dataType = "";
            private string description = "";
            private string optionalCondition = "";
            #endregion

            #region Constructors

            /// <summary>
            /// Fills in placeholder text. The attribute's field initializer uses this constructor
            /// before its own constructor replaces the instance.
            /// </summary>
            public ParameterProperty()
            {
                name = "Parameter name";
                dataType = "string";
                description = "No description";
                possibleValues = "";
                optional = false;
                optionalCondition = "";
                minLength = 0;
                maxLength = 0;
            }

            /// <summary>
            /// Required parameter with no length bounds. Optional is false and OptionalCondition is
            /// empty.
            /// </summary>
            public ParameterProperty(string name, string description, string dataType, string values)
            {
                this.name = name;
                this.description = description;
                this.dataType = dataType;
                possibleValues = values;
                optional = false;
                optionalCondition = "";
                minLength = 0;
                maxLength = 0;
            }

            /// <summary>
            /// Stores the bounds exactly as passed. The parameter is always marked required here.
            /// </summary>
            public ParameterProperty(string name, string description, string dataType, string values, int minLength, int maxLength)
            {
                this.name = name;
                this.description = description;
                this.dataType = dataType;
                possibleValues = values;
                optional = false;
                optionalCondition = "";
                this.minLength = minLength;
                this.maxLength = maxLength;
            }

            /// <summary>
            /// The only constructor that sets the optional flag and condition. The condition is
            /// kept as text and nothing in this class evaluates it.
            /// </summary>
            public ParameterProperty(string name, string description, string dataType, bool optional, string optionalCondition, string values)
            {
                this.name = name;
                this.description = description;
                this.dataType = dataType;
                possibleValues = values;
                this.optional = optional;
                this.optionalCondition = optionalCondition;
                minLength = 0;
                maxLength = 0;
            }

            #endregion

            #region Public Property
            /// <summary>
            /// This accesor returns the name of the parameter.
            /// </summary>
            public String Name
            {
                get { return name; }
                set
                {
                    name = value;
                }
            }

            /// <summary>
            /// This accesor returns the data type of the parameter.
            /// </summary>
            public String DataType
            {
                get { return dataType; }
                set
                {
                    dataType = value;
                }
            }

            /// <summary>
            /// This accesor returns the description of the parameter.
            /// </summary>
            public String Description
            {
                get { return description; }
                set
                {
                    description = value;
                }
            }

            /// <summary>
            /// This accesor returns the possible values of the parameter.
            /// </summary>
            public String PossibleValues
            {
                get { return possibleValues; }
                set
                {
                    possibleValues = value;
                }
            }

            /// <summary>
            /// This accesor returns wether this parameter is optional or not.
            /// </summary>
            public Boolean Optional
            {
                get { return optional; }
                set
                {
                    optional = value;
                }
            }

            /// <summary>
            /// This accesor returns the optional condition of the parameter.
            /// </summary>
            public String OptionalCondition
            {
                get { return optionalCondition; }
                set
                {
                    optionalCondition = value;
                }
            }

            /// <summary>
            /// Is 0 unless the bounded constructor or this setter assigned it.
            /// </summary>
            public int MinLength
            {
                get { return minLength; }
                set
                {
                    minLength = value;
                }
            }

            public int MaxLength
            {
                get { return maxLength; }
                set
                {
                    maxLength = value;
                }
            }
            #endregion
        }
    }

   /// <summary>
   /// Proxy for one printer. Its id is the MAC address resolved from the TCP host, and GetHashCode
   /// depends only on the transport settings.
   /// </summary>
   public class SatoPrinter : PhysicalDeviceProxy, IDisposable
    {
        /// <summary>
        /// Occurs when a response from a device is received by the PDP.
        /// This event is infrequently used, as most commands are sent asynchronously.
        /// Only those commands that require responses (of all commands to request something from a printer) will use this event.
        /// </summary>
        public override event EventHandler<Microsoft.SensorServices.Rfid.Dspi.ResponseEventArgs> CmdResponseEvent;

        /// <summary>
        /// Occurs when an event is sent from the reader through the PDP.
        /// </summary>
        public override event EventHandler<NotificationEventArgs> DeviceNotificationEvent;

        /// <summary>
        /// Built once in the constructor with the MAC-based id. It keeps that id even after
        /// SetupConnection replaces deviceId with the comm layer's id.
        /// </summary>
        internal readonly DeviceInformation deviceInfo;

        /// <summary>
        /// Set true only at the end of a successful SetupConnection. Close clears it, and each
        /// IsConnectionAlive probe overwrites it.
        /// </summary>
        private bool connected;                                         //is device connected
        private string deviceId = "";
        private ILogger logger;
        private PropertyProfile currentPropertyProfile;
        private PropertyProfile defaultPropertyProfile;
        /// <summary>
        /// SetupConnection replaces this with a new empty dictionary each time. The internal
        /// SourceNames property lets other code read or replace it.
        /// </summary>
        private Dictionary<string, SourceType> sourceNames;
        private List<DeviceCapability> deviceCapabilityList;


        /// <summary>
        /// Maps a group name to that group's keyed metadata. It is null before the first
        /// SetupConnection and is rebuilt on each later one.
        /// </summary>
        private Dictionary<string, Dictionary<PropertyKey, RfidDevicePropertyMetadata>> propertyMetaDatas;

        /// <summary>
        /// A new instance is made on every SetupConnection and stays null before the first one.
        /// Reboot, CheckFirmwareCompatibility and the log line in GetPropertyMetadata all need it
        /// to be set.
        /// </summary>
        private SatoPrinterCommLayer myCommLayer;
        private ProviderHelper helper = ProviderHelper.getInstance();
        /// <summary>
        /// Created once per printer and reused across reconnections. It converts a Command into
        /// calls on whichever comm layer is passed in.
        /// </summary>
        private BaseCommand baseCommand;

        public SatoPrinter(ConnectionInformation connectionInformation, ILogger logger)
        {
            this.logger = logger;
            // The cast makes this constructor throw InvalidCastException for any transport
            // settings that are not TcpTransportSettings.
            TcpTransportSettings transportSetting = (TcpTransportSettings)connectionInformation.TransportSettings;
            deviceId = helper.GetMacAddress(transportSetting.Host);
            this.deviceInfo = new DeviceInformation(deviceId, connectionInformation, null);
            // defaultPropertyProfile is only loaded in SetupConnection, so this assignment leaves
            // the cached current profile null.
            CurrentPropertyProfile = DefaultPropertyProfile;
            baseCommand = new BaseCommand(this.logger);
        }

        /// <summary>
        /// Forwards the request to the comm layer without checking the connected flag, so
        /// SetupConnection must have run first.
        /// </summary>
        public override FirmwareComparisonInformation CheckFirmwareCompatibility(string firmwareLocation)
        {
            logger.Info("CheckFirmwareCompatibility called.");
            return this.myCommLayer.CheckFirmwareCompatibility(firmwareLocation);
        }

        /// <summary>
        /// sourceName is only logged. The command then takes the same path as the single-argument
        /// overload.
        /// </summary>
        public override void SendMessage(string sourceName, Command command)
        { 
            logger.Info("SendMessage called with source {0} ", sourceName);
            this.SendMessage(command);
        }

        /// <summary>
        /// Runs the command synchronously while holding a lock on this instance. Commands from
        /// several threads therefore reach the comm layer one at a time, and the response event
        /// fires before the lock is released.
        /// </summary>
        public override void SendMessage(Command command)
        {
            logger.Info("SendMessage called for command {0}", command);
            if (this.connected)
            {
                lock (this)
                {
                    // handleCommand may return null or an empty array, which raises no event.
                    // Otherwise it returns the command, optionally followed by an error in the
                    // second slot.
                    object[] args = this.baseCommand.handleCommand(command, myCommLayer);

                    if ((args != null) && (args.Length > 0))
                    {
                        // For example, {cmd, err} raises an event that carries err, while {cmd,
                        // null} or {cmd} raises one with no error.
                        if ((args.Length == 2) && (args[1] != null))//with CommandError in args[1]
                        {
                            this.raiseCommandEvent(new ResponseEventArgs((Command)args[0], (System.IO.SensorServices.Rfid.Client.CommandError)args[1]));
                        }
                        else
                        {
                            this.raiseCommandEvent(new ResponseEventArgs((Command)args[0]));
                        }
                    }
                }
            }
            else
            {
                // Thrown when the printer was never set up, has been closed, or failed its last
                // IsConnectionAlive probe. The same shared exception instance is thrown each time.
                throw ProviderConstants.connectionDownException;
            }
        }

        public override Dictionary<PropertyKey, RfidDevicePropertyMetadata> GetPropertyMetadata(string propertyGroupName)
        {
            // The log line reads myCommLayer.Name, so this method needs SetupConnection to have
            // run even though it touches no device data.
            logger.Info("GetPropertyMetadata called on Device {0} for group name {1}", myCommLayer.Name, propertyGroupName);
            // A null group name merges every group into a new dictionary. Add throws
            // ArgumentException if two groups share a key, which is why each key includes its
            // group name.
            if (propertyGroupName == null)
            {
                Dictionary<PropertyKey, RfidDevicePropertyMetadata> propertyMetaData = new Dictionary<PropertyKey, RfidDevicePropertyMetadata>();
                foreach (string groupName in propertyMetaDatas.Keys)
                {
                    foreach (PropertyKey key in propertyMetaDatas[groupName].Keys)
                    {
                        propertyMetaData.Add(key, propertyMetaDatas[groupName][key]);
                    }
                }

                return propertyMetaData;
            }
            else
            {
                if (!propertyMetaDatas.ContainsKey(propertyGroupName))
                {
                    // Group lookup uses the dictionary's default string comparer, so for example
                    // "rf" fails with code "1000" while "RF" succeeds.
                    throw new RfidProviderException("Unknown Property Group Name", "1000", null);
                }

                // Returns the stored inner dictionary itself, so a caller who changes it changes
                // this printer's metadata until the next SetupConnection.
                return propertyMetaDatas[propertyGroupName];
            }
        }

        /// <summary>
        /// Returns the same seven names that InitRfidEntityMetadata adds as keys, so after
        /// SetupConnection each of them is accepted by GetPropertyMetadata. A new collection is
        /// built on every call.
        /// </summary>
        public override Collection<string> GetPropertyGroupNames()
        {
            logger.Info("GetPropertyGroupNames called on Device {0}", this.deviceInfo.DeviceId);
            List<string> propertyGroupNames;
            propertyGroupNames = new List<string>();
            propertyGroupNames.Add("General");
            propertyGroupNames.Add("RF");
            propertyGroupNames.Add("Source");
            propertyGroupNames.Add("Tag Read");
            propertyGroupNames.Add("Network");
            propertyGroupNames.Add("Command");
            propertyGroupNames.Add("Notification");

            return new Collection<string>(propertyGroupNames);
        }

        public override DeviceInformation DeviceInformation
        {
            get { return this.deviceInfo; }
        }

        public override void SetupConnection(AuthenticationInformation authenticationInfo)
        {
            // Only this opening message depends on the Verbose level. The closing message at the
            // end of the method is always logged.
            if (this.logger.CurrentLevel >= EventLevel.Verbose)
            {
                logger.Info("Opening printer connection - " + deviceInfo.DeviceId);
            }
            // A connection set up before, also one whose link went down, is closed first so that
            // its comm layer is not left open.
            if (this.HasConnection)
            {
                this.Close();
            }
            // A new comm layer is built on every call; the printer is marked connected only after
            // the connection is registered with the shared connection manager, capabilities,
            // default profile and metadata are loaded and notifications are registered, so a
            // failure in any step leaves the device reported as disconnected, its connection
            // closed.
            myCommLayer = new SatoPrinterCommLayer(this, deviceInfo.ConnectionInformation.TransportSettings, authenticationInfo, logger);

            // This registration is what makes HasConnection true, which lets the Close in the
            // catch block below release the connection.
            SatoPrinterProvider.connectionManager.SetupConnection(this, myCommLayer, deviceInfo.ConnectionInformation.TransportSettings);

            try
            {
                // After this, deviceId holds the comm layer's id, while deviceInfo keeps the id
                // that the constructor resolved.
                deviceId = myCommLayer.DeviceId;

                deviceCapabilityList = myCommLayer.GetDeviceCapabilities();
                defaultPropertyProfile = myCommLayer.GetDefaultPropertyProfile();
                sourceNames = new Dictionary<string, SourceType>();

                InitRfidEntityMetadata();

                // Registers for notifications last, after all device data is loaded, so a failure
                // in an earlier step has nothing to unregister apart from what Close handles.
                SatoPrinterProvider.notificationsManager.RegisterForEvents(this);
            }
            catch
            {
                this.Close();
                // A bare throw rethrows the original exception with its stack trace intact after
                // the cleanup.
                throw;
            }

            // Reached only when every step succeeded. Only from this point does SendMessage stop
            // throwing.
            connected = true;

            logger.Info("Opened printer connection - " + deviceInfo.DeviceId);
        }

        public override void Close()
        {
            if (this.logger.CurrentLevel >= EventLevel.Verbose)
            {
                logger.Info("Closing Device connection - " + deviceInfo.DeviceId);
            }
            // Closing a printer with no connection set up throws rather than doing nothing;
            // Dispose checks first for this reason. A connection whose link went down is still
            // released. Notifications are unregistered before the connection is closed so none
            // arrive for a closing device.
            if (this.HasConnection)
            {
                SatoPrinterProvider.notificationsManager.UnregisterForEvents(this);

                SatoPrinterProvider.connectionManager.Close(this);

                // The comm layer is shut down only after the connection manager has dropped it, so
                // HasConnection already reads false while this runs.
                myCommLayer.Close();

                this.connected = false;
            }
            else
            {
                // Closing a second time lands here and throws the shared connection-down
                // exception.
                throw ProviderConstants.connectionDownException;
            }
            if (this.logger.CurrentLevel >= EventLevel.Verbose)
            {
                logger.Info("Closed Device connection - " + deviceInfo.DeviceId);
            }
        }

        public override bool IsConnectionAlive()
        {
            // This probe also updates the connected flag, so a dead link makes later SendMessage
            // calls throw; Close still releases the connection.
            connected = SatoPrinterProvider.connectionManager.IsConnectionAlive(this);
            // Logs at Verbose level rather than Info, since this probe may run often.
            logger.Verbose("IsConnectionAlive called for device {0} returning {1}", this.deviceInfo.DeviceId, this.connected);
            return connected;
        }

        /// <summary>
        /// Does not check the connected flag and calls the comm layer directly, so it needs only a
        /// prior SetupConnection.
        /// </summary>
        public override void Reboot()
        {
            logger.Info("Reboot called on Device {0} ", this.myCommLayer.Name);
            myCommLayer.RebootPrinter();
        }

        public override Collection<DeviceCapability> GetDeviceCapabilities()
        {
            // The list is null before SetupConnection, and the Collection constructor then throws
            // ArgumentNullException.
            return new Collection<DeviceCapability>(DeviceCapabilityList);
        }

        /// <summary>
        /// Each source name maps to a new profile named "sourceType" holding one property,
        /// Source/Source Type, set to that source's SourceType. With no sources, the result is an
        /// empty dictionary.
        /// </summary>
        public override Dictionary<string, PropertyProfile> GetSources()
        {
            Dictionary<string, PropertyProfile> sourceList = new Dictionary<string, PropertyProfile>();
            PropertyProfile propertyProfiles;
            foreach (string key in SourceNames.Keys)
            {
                propertyProfiles = new PropertyProfile("sourceType");
                propertyProfiles[new PropertyKey("Source", "Source Type")] = SourceNames[key];
                sourceList[key] = propertyProfiles;
            }
            return sourceList;
        }

        public override int GetHashCode()
        {
            // Depends only on the transport settings, which never change for this instance, so the
            // hash stays stable across reconnections.
            return this.deviceInfo.ConnectionInformation.TransportSettings.GetHashCode();
        }

        #region CommLayerEntityMetadata

        /// <summary>
        /// Builds the metadata for the General, RF, Command and Network groups, and the empty
        /// Source, Tag Read and Notification groups. Every key's group name must match the group
        /// it is added under, because the merged view in GetPropertyMetadata relies on keys being
        /// unique.
        /// </summary>
        internal void InitRfidEntityMetadata()
        {
            propertyMetaDatas = new Dictionary<string, Dictionary<PropertyKey, RfidDevicePropertyMetadata>>();
            Dictionary<PropertyKey, RfidDevicePropertyMetadata> propertyMetaData;
            PropertyKey propertyKey;
            RfidDevicePropertyMetadata devicePropertyMetadata;

            //************************************************
            // General Group
            //************************************************
            logger.Info("InitRfidEntityMetadata, Vendor");
            // Each key pairs a group name with a property name. The group given here must match
            // the group this dictionary is added under later.
            propertyKey = new PropertyKey("General", "Vendor");
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(string), "Provider vendor", PropertyTargets.ProvidersAll, "SATO", false, false, false, false);
            propertyMetaData = new Dictionary<PropertyKey, RfidDevicePropertyMetadata>();
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            logger.Info("InitRfidEntityMetadata, Name");
            propertyKey = new PropertyKey("General", "Name");
            // Name, Location and Description differ from Vendor and Firmware version only in the
            // first boolean flag, which the inline comment marks.
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(string), "Name of the device", PropertyTargets.ProvidersAll, "", /*Not optional*/true, false, false, false);
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            logger.Info("InitRfidEntityMetadata, FirmwareVersion");
            propertyKey = new PropertyKey("General", "Firmware version");
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(string), "Version of the device firmware", PropertyTargets.ProvidersAll, "", false, false, false, false);
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            logger.Info("InitRfidEntityMetadata, Location");
            propertyKey = new PropertyKey("General", "Location");
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(string), "Location of the device", PropertyTargets.ProvidersAll, "", /*Not optional*/true, false, false, false);
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            logger.Info("InitRfidEntityMetadata, Description");
            propertyKey = new PropertyKey("General", "Description");
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(string), "Description of the device", PropertyTargets.ProvidersAll, "", /*Not optional*/true, false, false, false);
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            propertyMetaDatas.Add("General", propertyMetaData);
            //************************************************

            //************************************************
            // RF Group
            //************************************************
            propertyMetaData = new Dictionary<PropertyKey, RfidDevicePropertyMetadata>();

            logger.Info("InitRfidEntityMetadata, AirProtocolSupported");
            propertyKey = new PropertyKey("RF", "Air Protocols Supported");
            // Array-typed defaults here are a one-element array holding an empty string rather
            // than an empty array.
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(string[]), /*possible values*/"Air protocol (tag types) supported", PropertyTargets.ProvidersAll, new string[1] { "" }, false, false, false, true);
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            logger.Info("InitRfidEntityMetadata, AirProtocolInUse");
            propertyKey = new PropertyKey("RF", "Air Protocols In Use");
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(string[]), /*possible values*/"Air protocol in use", PropertyTargets.ProvidersAll, new string[1] { "" }, /*Not optional*/true, false, false, true);
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            propertyMetaDatas.Add("RF", propertyMetaData);
            //************************************************

            //************************************************
            // Command Group
            //************************************************
            propertyMetaData = new Dictionary<PropertyKey, RfidDevicePropertyMetadata>();
            logger.Info("InitRfidEntityMetadata, RequestTimeout");
            propertyKey = new PropertyKey("Command", "Request Timeout");
            // The default of 8000 lies inside the declared range of 0 to 99999. The unit is not
            // stated here.
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(int), /*possible values*/"Request timeout for any command", PropertyTargets.ProvidersAll, 8000, /*Not optional*/true, false, false, false, 0, 99999);
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            propertyMetaDatas.Add("Command", propertyMetaData);
            //************************************************

            //************************************************
            // Network Group
            //************************************************
            propertyMetaData = new Dictionary<PropertyKey, RfidDevicePropertyMetadata>();

            logger.Info("InitRfidEntityMetadata, IPAddress");
            propertyKey = new PropertyKey("Network", "IP Address");
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(string), "IP address of the device", PropertyTargets.ProvidersAll, "", false, false, false, true);
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            logger.Info("InitRfidEntityMetadata, SupportedTransportTypes");
            propertyKey = new PropertyKey("Network", "Supported Transport Types");
            // TCP is the only transport listed, which matches the TcpTransportSettings cast in the
            // constructor.
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(string[]), /*possible values*/"Supported connection type", PropertyTargets.ProvidersAll, new string[1] { "TCP" }, false, false, false, true);
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            logger.Info("InitRfidEntityMetadata, CommandPort");
            propertyKey = new PropertyKey("Network", "Command Port");
            // The default port is 9100 and the allowed range is 1000 to 65535, the highest valid
            // TCP port.
            devicePropertyMetadata = new RfidDevicePropertyMetadata(typeof(int), /*possible values*/"Port # for TCP connection type", PropertyTargets.ProvidersAll, 9100, false, false, false, true, 1000, 65535);
            propertyMetaData.Add(propertyKey, devicePropertyMetadata);

            propertyMetaDatas.Add("Network", propertyMetaData);

            // These groups have no properties but are still added, so GetPropertyMetadata returns
            // an empty dictionary for them instead of throwing code "1000".
            propertyMetaDatas.Add("Source", new Dictionary<PropertyKey, RfidDevicePropertyMetadata>());
            propertyMetaDatas.Add("Tag Read", new Dictionary<PropertyKey, RfidDevicePropertyMetadata>());
            propertyMetaDatas.Add("Notification", new Dictionary<PropertyKey, RfidDevicePropertyMetadata>());
        }
        #endregion

        #region Internal Properties
        internal Dictionary<string, SourceType> SourceNames
        {
            // Every read logs at Info level. Before SetupConnection the value is null.
            get
            {
                logger.Info("SourceNames Called");
                return this.sourceNames;
            }
            set
            {
                sourceNames = value;
            }
        } 
        #endregion

        #region Private Properties

        /// <summary>
        /// DeviceCapabilityList accessor
        /// </summary>
        private List<DeviceCapability> DeviceCapabilityList
        {
            get
            {
                logger.Info("DeviceCapability Called");
                return deviceCapabilityList;
            }
        }

        /// <summary>
        /// True from SetupConnection to Close, also after the link went down.
        /// </summary>
        private bool HasConnection
        {
            // Asks the shared connection manager for the layer registered for this printer. It is
            // non-null from registration in SetupConnection until Close removes it.
            get { return SatoPrinterProvider.connectionManager.GetReaderlayer(this) != null; }
        }

        private PropertyProfile DefaultPropertyProfile
        {
            get { return this.defaultPropertyProfile; }
        }

        /// <summary>
        /// CurrentPropertyProfile accessor
        /// </summary>
        private PropertyProfile CurrentPropertyProfile
        {
            // Once a comm layer exists, each read fetches a fresh profile from it and caches it.
            // Before that, the read returns the cached value, which the constructor left null.
            get
            {
                if (myCommLayer != null)
                {
                    currentPropertyProfile = myCommLayer.GetCurrentPropertyProfile();
                }
                return currentPropertyProfile;
            }
            set { currentPropertyProfile = value; }
        }
        #endregion

        #region Utility/Helper Methods

        /// <summary>
        /// Raises a Command Event to all registered listeners
        /// </summary>
        internal void raiseCommandEvent(ResponseEventArgs args)
        {
            // Handlers run synchronously on the caller's thread. When called from SendMessage,
            // that means inside its lock on this printer.
            if (CmdResponseEvent != null)
            {
                CmdResponseEvent(this, args);
            }
        }

        /// <summary>
        /// Raises a Notification Event to all registered listeners
        /// </summary>
        internal void raiseNotificationEvent(NotificationEventArgs args)
        {
            logger.Info("raiseNotificationEvent called {0}", args);
            // With no subscribers the notification is dropped, and only the first log line is
            // written.
            if (DeviceNotificationEvent != null)
            {
                DeviceNotificationEvent(this, args);
                logger.Info("Notification event raised");
            }
        }

        /// <summary>
        /// Only logs its argument and raises no event.
        /// </summary>
        private void handleNotificationEvent(NotificationEventArgs args)
        {
            logger.Info("handleNotificationEvent called {0}", args);
        }
        #endregion Utility/Helper Methods

        #region IDisposable Members

        /// <summary>
        /// Close throws when the printer has no connection set up, so that is checked first to let
        /// Dispose be called on an unconnected or already closed printer.
        /// </summary>
        public void Dispose()
        {
            // Checking HasConnection first turns repeated Dispose calls, or a Dispose after Close,
            // into no-ops.
            if (this.HasConnection)
            {
                this.Close();
            }
        }
        #endregion
    }
}
