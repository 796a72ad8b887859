using System;
using System.Runtime.InteropServices;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary;
using Microsoft.SensorServices.Rfid.Management;
using Microsoft.SensorServices.Rfid.Utilities;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.SensorServices.Rfid.Client;
using System.Collections.ObjectModel;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.IO;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// Implementation of a printer communications based on TCP port
    /// </summary>
    public class SatoPrinterCommLayer : IReaderLayer 
    {
        #region variables and constants and events

        /// <summary>
        /// response event handler for asynchronous notification
        /// </summary>
        public event ReaderLayerResponseEventHandler ResponseHandler;

        #endregion
    
        #region variables and constants

        /// <summary>
        /// name string of the printer
        /// </summary>
        private string name = string.Empty;

        /// <summary>
        /// Set to true in ProcessGetFirmwareResponse when the firmware reply contains "NX", and
        /// nothing in this class sets it back to false. It selects the tag-read command and how its
        /// reply is parsed, selects the reboot command, changes how the firmware reply itself is
        /// read, and makes the firmware upgrade command return an error before sending anything.
        /// </summary>
        private bool isNXPrinter = false;

        /// <summary>
        /// asynchronous communicaiton mode flag
        /// </summary>
        private bool asynchronousMode = true;

        /// <summary>
        /// transport used to communicate with Printer
        /// </summary>
        private ITransport transport;

        /// <summary>
        /// Authentication Information passed in from Server
        /// </summary>
        private AuthenticationInformation authInfo;

        /// <summary>
        /// event used to indicate local command compeletion
        /// </summary>
        private AutoResetEvent callCompleteEvent;

        /// <summary>
        /// event used to indicate receiving enquiry command reply
        /// </summary>
        private AutoResetEvent enquiryEvent = new AutoResetEvent(false);

        /// <summary>
        /// logger object
        /// </summary>
        private ILogger logger;

        /// <summary>
        /// shared instance of ProviderHelpter to convert format, do translations, etc.
        /// </summary>
        private ProviderHelper helper = ProviderHelper.getInstance();

        /// <summary>
        /// indicate open is called
        /// </summary>
        private bool opened;

        /// <summary>
        /// transport settings
        /// </summary>
        private TcpTransportSettings tcpSettings;

        /// <summary>
        /// indicating current command printer processing
        /// </summary>
        private ProviderCommand currentPrinterCommand = ProviderCommand.Unknown;

        /// <summary>
        /// ack status after sending command to printer
        /// </summary>
        private char ackStatus;

        /// <summary>
        /// buffer for storing response string send from printer
        /// </summary>
        private string rxString = "";

        /// <summary>
        /// tag data read from the printer
        /// </summary>
        private string readTagData = "";

        /// <summary>
        /// print template name collection read from the printer
        /// </summary>
        private Collection<string> printTemplateNames = new Collection<string>();

        /// <summary>
        /// print template read from the printer
        /// </summary>
        private string printTemplate = "";

        /// <summary>
        /// print template collection read from the printer
        /// </summary>
        private Collection<byte[]> printTemplates = new Collection<byte[]>();

        /// <summary>
        /// stores command for cache use
        /// </summary>
        private StringBuilder cmdBuffer = new StringBuilder();

        //command help container
        private CommandHelper cmdHelper;

        //command verify container
        private CommandVerifier cmdVerifier;

        /// <summary>
        /// stores current profile
        /// </summary>
        private PropertyProfile currentProfile = new PropertyProfile();

        /// <summary>
        /// printer status returned from printer
        /// </summary>
        private string printerStatus = "";

        /// <summary>
        /// Holds the text between STX and ETX of the latest module status reply and is handed back
        /// by SendGetModuleStatusCommand. It becomes empty when that reply was shorter than 32
        /// characters, and keeps its old value when a longer reply lacks STX or ETX.
        /// </summary>
        private string moduleStatus = "";

        /// <summary>
        /// instance of ProviderProperty to store printer properties
        /// </summary>
        private ProviderProperty properties = new ProviderProperty();

        /// <summary>
        /// Holds the fixed-width pieces that ProcessGetModuleStatusResponse cuts from the module
        /// status reply. A piece is overwritten only when enough text remains, so values from an
        /// earlier reply can survive a short one; GET_MODULE_STATUS reports whatever is stored
        /// here.
        /// </summary>
        private RfidModuleStatus rfidProps = new RfidModuleStatus();

        /// <summary>
        /// time to wait for a response from the printer
        /// </summary>
        internal int dataWaitTime = 8000;

        /// <summary>
        /// Timeout in milliseconds for the template name list, used by
        /// SendGetAllPrintTemplateNamesCommand in place of dataWaitTime. PrintTemplateNameExist and
        /// PrintTemplateCount both go through that method, so every existence or count check can
        /// block for up to 30 seconds.
        /// </summary>
        internal int dataWaitTime4ListTemplates = 30000;

        /// <summary>
        /// Timeout in milliseconds for the ACK or NAK after a remove-template request. The "Request
        /// Timeout" property changes dataWaitTime but neither this value nor the list timeout
        /// above.
        /// </summary>
        internal int dataWaitTime4RemoveTemplate = 15000;

        /// <summary>
        /// This class only ever assigns true: after each SendCommand and when SendPrintTagCommand
        /// exits. Because the field is internal, other classes in the assembly can read or change
        /// it.
        /// </summary>
        internal bool sbplMode = true;

        /// <summary>
        /// Set by the SET_SWITCH_MODE_DELAY vendor command through int.Parse, so a non-numeric
        /// parameter throws a FormatException out of SendVendorDefinedCommand.
        /// </summary>
        private int switchModeDelay = 200;

        //printer parent 
        private SatoPrinter printer;

        /// <summary>
        /// Set by the SET_XML_PRINTER vendor command. It becomes true only when the parameter is
        /// exactly "1"; any other text, including "true", makes it false.
        /// </summary>
        private bool xmlPrinter = true;

        /// <summary>
        /// object to store persistant property of the printer
        /// </summary>
        private PersistantPrinterProperty persistantProperty = new PersistantPrinterProperty();

        #endregion

        #region constructors

        /// <summary>
        /// constructor of printer communication layer
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="readerAuth"></param>
        /// <param name="logger"></param>
        public SatoPrinterCommLayer(SatoPrinter printer, TransportSettings settings, AuthenticationInformation readerAuth, ILogger logger)
        {
            // The parent printer answers isConnectionAlive and raises the firmware-progress and
            // tag-printed notifications that this layer builds.
            this.printer = printer;
            this.logger = logger;
            // Both helpers share the caller's logger: cmdVerifier checks vendor command
            // parameters, and cmdHelper turns them into printer command text.
            cmdHelper = new CommandHelper(this.logger);
            cmdVerifier = new CommandVerifier(this.logger);
            authInfo = readerAuth;

            // A null authInfo only produces a warning. The constructor still completes, and
            // nothing else in this class reads authInfo.
            if (null == authInfo)
            {
                logger.Warning("Null AuthenticationInfo Passed from Rfid Server");
            }
            // The field has no initializer, so this check always passes and the event starts
            // non-signalled. Every wait in the class then blocks until a Process...Response method
            // calls Set or the timeout expires.
            if (null == callCompleteEvent)
            {
                this.callCompleteEvent = new AutoResetEvent(false);
            }

            // The cast throws InvalidCastException for settings of any other type. The host and
            // port read here fill the network properties; ProcessGetFirmwareResponse later passes
            // the host to the MAC lookup that names the persistence file.
            tcpSettings = (TcpTransportSettings)settings;
            logger.Info("Printer transport settings {0}", tcpSettings);

            //init properties
            properties.ipAddress = tcpSettings.Host;
            // The port is stored as text; GetCurrentPropertyProfile parses it back with int.Parse
            // when it builds the profile.
            properties.commandPort = tcpSettings.Port.ToString();

            // The transport comes from the shared factory for these settings and is initialised
            // here, but it is only connected when Open calls transport.Open.
            transport = TransportFactory.GetFactoryInstance(logger).GetTransport(settings);
            transport.Init(settings);
            // Both handlers are attached before Open, so data arriving during Open already reaches
            // ProcessReturnCommand. OnReceiveChar only logs a warning; all parsing goes through
            // the packet handler.
            transport.CharReceivedEvent += new CharReceivedEvent(OnReceiveChar);
            transport.PacketReceivedEvent += new PacketReceivedEvent(OnReceivePacket);
        }
        #endregion

        #region public functions

        /// <summary>
        /// Reads and writes properties.currentTemplate only. Setting it changes neither
        /// persistantProperty, whose template number SendPrintTagCommand uses, nor the XML file on
        /// disk.
        /// </summary>
        public string CurrentTemplate
        {
            get
            {
                return properties.currentTemplate;
            }
            set
            {
                properties.currentTemplate = value;
            }
        }

        /// <summary>
        /// Set from the MAC address when the firmware reply arrives; it names the persistence file.
        /// </summary>
        private string deviceId = "";

        /// <summary>
        /// name of printer
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Empty until the firmware reply is parsed during Open. While it is empty, the persistence
        /// methods build the path ".xml", which fails their length check, so they skip all file
        /// work.
        /// </summary>
        public string DeviceId
        {
            get { return deviceId; }
        }

        /// <summary>
        /// communicatioinMode
        /// </summary>
        public bool AsynchronousMode
        {
            // No code in this class changes asynchronousMode, so this reports true for the life of
            // the object.
            get { return asynchronousMode; }
        }

        /// <summary>
        /// indicates if connection is live
        /// </summary>
        public bool Online
        {
            get
            {
                // Locking makes the check wait for any command that holds the instance lock, so it
                // can block for as long as that command's reply timeout.
                bool responseOnline = false;

                // get response online
                lock(this)
                {
                    // Reports offline when no transport exists; otherwise the transport's own
                    // Online flag decides.
                    responseOnline = this.transport != null && transport.Online;
                }

                return responseOnline;
            }
        }

        public void Open()
        {
            logger.Info("Open reader connection");
            // Stays false until the firmware reply and both air protocol queries have finished.
            // The finally block closes the transport whenever it is still false, so every failure
            // path releases the port.
            bool completed = false;
            lock (this)
            {
                // open the port
                try
                {
                    // This local shadows the field of the same name. The field is set only after
                    // the firmware reply has arrived and the protocol queries have run.
                    bool opened = transport.Open();
                    if (!opened)
                    {
                        // The RfidProviderException thrown next is not a TransportException, so it
                        // leaves Open unwrapped. The finally block still runs and calls Close on
                        // the transport as well.
                        transport.Close();
                        throw new RfidProviderException("Opening the reader port failed.");
                    }

                    // Get printer firmware
                    // Guarantee that this printer is supported by the provider.  
                    try
                    {
                        // send enquiry command
                        SendGetFirmwareVersionCommand();
                        // ProcessGetFirmwareResponse sets enquiryEvent, not callCompleteEvent. It
                        // does so only after a complete frame, which for non-NX printers must also
                        // be exactly 52 characters long; otherwise this waits the full
                        // dataWaitTime, 8000 ms unless "Request Timeout" changed it.
                        if (!enquiryEvent.WaitOne(this.dataWaitTime, true))
                        {
                            // In the Unknown state, ProcessReturnCommand discards late firmware
                            // bytes instead of leaving them in rxString for the next reply.
                            currentPrinterCommand = ProviderCommand.Unknown;
                            logger.Error("Setting connection to printer failed. No enquiry reply received.");
                            // The error line is always written; the same event is repeated at Info
                            // level only when logging is that verbose.
                            if (logger.CurrentLevel >= EventLevel.Info)
                                logger.Info("Sending enquiry to printer failed.");
                            throw new ConnectionFailedException("Connected, but did not get enquiry reply back from printer");
                        }
                        // Both queries report a timeout or failure by returning a message rather
                        // than throwing, and Open ignores those messages. A printer that answers
                        // the firmware query but not these still opens, with empty protocol lists
                        // cached.
                        SendGetSupportedAirProtocolCommand();
                        SendGetCurrentAirProtocolCommand();
                    }
                    catch (ConnectionFailedException)
                    {
                        // Rethrown unchanged so that the timeout raised above is not wrapped a
                        // second time by the general handler that follows.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Any other failure, including a TransportException raised by SendCommand,
                        // becomes a ConnectionFailedException here. The outer TransportException
                        // handler therefore only sees failures from transport.Open itself.
                        throw new ConnectionFailedException("Setting connection to printer failed", e);
                    }

                    // Both flags are set only after the firmware reply and the two protocol
                    // queries. Close refuses to act unless the field is true.
                    completed = true;
                    this.opened = true;
                }
                catch (TransportException te)
                {
                    // deviceId is still empty when the port itself failed to open, so the message
                    // may name no device.
                    logger.Error("Printer " + DeviceId + "'s port could not be opened");
                    if (logger.CurrentLevel >= EventLevel.Info)
                        logger.Info(te.StackTrace);
                    throw new ConnectionFailedException("Printer " + DeviceId + "'s port could not be opened", te);
                }
                finally
                {
                    // Runs on success and on failure, so any reply that arrives after Open goes to
                    // the Unknown case and is dropped.
                    currentPrinterCommand = ProviderCommand.Unknown;

                    //cleanup on error
                    if (!completed)
                    {
                        // Any failure before completed was set closes the transport, so a failed
                        // Open leaves no connection behind.
                        transport.Close();
                    }
                }

                // Runs only when the try block finished without throwing, because deviceId is
                // known only after the firmware reply. It writes a default "<deviceId>.xml" when
                // none exists so the read that follows finds a file; exceptions from these
                // persistence steps are not caught here and leave Open as they are.
                this.DefaultPersistantProperty(this.persistantProperty);

                //read persistant file
                this.persistantProperty = this.RetrievePersistantProperty();

                // Only the template name is copied into properties. currentTemplateNo stays in
                // persistantProperty, where SendPrintTagCommand reads it.
                this.properties.currentTemplate = this.persistantProperty.currentTemplate;
            }
        }

        /// <summary>
        /// connection life check
        /// </summary>
        /// <returns></returns>
        public bool isConnectionAlive()
        {
            // Asks the parent printer. SendSetPropertyCommand uses this to refuse changes while
            // the connection is down.
            return printer.IsConnectionAlive();
        }

        /// <summary>
        /// close connection
        /// </summary>
        public void Close()
        {
            // Holding the lock makes Close wait for any command in progress before the transport
            // is closed.
            lock (this)
            {
                // Close on a connection that was never opened, or already closed, throws
                // connectionDownException.
                if (this.transport != null && opened)
                {
                    // Clearing the field makes a second Close throw connectionDownException
                    // instead of closing the transport twice.
                    this.transport.Close();
                    opened = false;
                }
                else
                {
                    throw ProviderConstants.connectionDownException;
                }
            }
        }

        /// <summary>
        /// processes a GetPropertyCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendGetPropertyCommand(Command command)
        {
            logger.Info("SendGetPropertyCommand called {0}", command);
            // The array always has two slots: the command first, then a CommandError or null.
            // Callers read the outcome from the second slot and any returned value from the
            // command's Response.
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    GetPropertyCommand GetCommand = (GetPropertyCommand)command;
                    string result = "";
                    // Names are matched after ToUpper on both sides, so "vendor" and "VENDOR" both
                    // match. A name that matches no branch leaves Response unset and the error
                    // slot null, which reads as success with no value.
                    if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("Vendor").ToUpper())
                    {
                        // The "General", "RF", "Command" and "Network" groups used here are the
                        // same keys GetCurrentPropertyProfile builds, so both paths report the
                        // same values.
                        GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("General", GetCommand.PropertyKey.PropertyName), this.properties.vendor));
                    }
                    else if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("Name").ToUpper())
                    {
                        GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("General", GetCommand.PropertyKey.PropertyName), this.properties.name));
                    }
                    else if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("Location").ToUpper())
                    {
                        GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("General", GetCommand.PropertyKey.PropertyName), this.properties.location));
                    }
                    else if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("Description").ToUpper())
                    {
                        GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("General", GetCommand.PropertyKey.PropertyName), this.properties.description));
                    }
                    else if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("Firmware version").ToUpper())
                    {
                        GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("General", GetCommand.PropertyKey.PropertyName), this.properties.firmware));
                    }
                    else if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("Air Protocols Supported").ToUpper())
                    {
                        // Unlike the cached values, the protocol lists are fetched again from the
                        // printer. A non-empty message from the query leaves Response unset and
                        // becomes an UnknownError carrying that text.
                        result = SendGetSupportedAirProtocolCommand();
                        if (result == "")
                        {
                            GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("RF", GetCommand.PropertyKey.PropertyName), this.properties.airProtocolSupported));
                        }
                    }
                    else if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("Air Protocols In Use").ToUpper())
                    {
                        // The same round trip, this time for the protocol in use. A non-empty
                        // message again leaves Response unset.
                        result = SendGetCurrentAirProtocolCommand();
                        if (result == "")
                        {
                            GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("RF", GetCommand.PropertyKey.PropertyName), this.properties.airProtocolInUse));
                        }
                    }
                    else if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("Request Timeout").ToUpper())
                    {
                        GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("Command", GetCommand.PropertyKey.PropertyName), this.properties.requestTimeout));
                    }
                    else if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("IP Address").ToUpper())
                    {
                        GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("Network", GetCommand.PropertyKey.PropertyName), this.properties.ipAddress));
                    }
                    else if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("Supported Transport Types").ToUpper())
                    {
                        GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("Network", GetCommand.PropertyKey.PropertyName), this.properties.supportedConnType));
                    }
                    else if (GetCommand.PropertyKey.PropertyName.ToUpper() == ("Command Port").ToUpper())
                    {
                        GetCommand.Response = new GetPropertyResponse(new EntityProperty(new PropertyKey("Network", GetCommand.PropertyKey.PropertyName), this.properties.commandPort));
                    }
                    resparam[0] = GetCommand;
                    // result stays "" in every branch except the two protocol queries, so only
                    // those can produce an error here.
                    if (result == "")
                    {
                        resparam[1] = null;
                    }
                    else
                    {
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);    
                    }
                }
                catch (Exception err)
                {
                    // Exceptions, such as an InvalidCastException for a command of another type,
                    // are logged and rethrown to the caller.
                    logger.Error("Failed in sending set property command {0}", err);
                    throw;
                }
            }

            return resparam;
        }

        /// <summary>
        /// processes a SetPropertyCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendSetPropertyCommand(Command command)
        {
            logger.Info("SendSetPropertyCommand called {0}", command);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    SetPropertyCommand SetCommand = (SetPropertyCommand)command;
                    string result = "";
                    // The connection check comes before any change. While the connection is down
                    // nothing is applied, and a ConnectionDown error is returned instead of an
                    // exception.
                    if (!isConnectionAlive())
                    {
                        resparam[0] = SetCommand;
                        resparam[1] = new CommandError(ErrorCode.ConnectionDown, "Connection down", ErrorCode.ConnectionDown.Value.ToString(), null);
                    }
                    else
                    {
                        // A string array is joined with commas before SetProperty, which splits it
                        // again for "Air Protocols In Use"; for example {"GEN 2"} becomes "GEN 2".
                        // A null value makes ToString throw, and the catch below logs and rethrows
                        // that exception.
                        result = SetProperty(SetCommand.Property.Key.PropertyName, SetCommand.Property.PropertyValue is string[] ? String.Join(",", (string[])SetCommand.Property.PropertyValue) : SetCommand.Property.PropertyValue.ToString());
                        // SetProperty returns "" both for success and for any name it does not
                        // handle, so an unknown property also receives a SetPropertyResponse.
                        if (result != "")
                        {
                            resparam[0] = SetCommand;
                            resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        }
                        else
                        {
                            SetCommand.Response = new SetPropertyResponse();
                            
                            resparam[0] = SetCommand;
                            resparam[1] = null;
                        }
                    }
                }
                catch (Exception err)
                {
                    // The exception is logged and thrown again to the caller, and the lock is
                    // released as it leaves.
                    logger.Error("Failed in sending set property command {0}", err);
                    throw err;
                }
            }

            return resparam;
        }

        /// <summary>
        /// processes WriteTagDataCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendWriteTagDataCommand(Command command)
        {
            // The cast sits outside the try, so a wrong command type throws InvalidCastException
            // without the error log written by the catch.
            WriteTagDataCommand cmd = (WriteTagDataCommand)command;

            logger.Info("SendWriteTagDataCommand called {0}", cmd);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    // The frame is ESC A, ESC IP0 followed by the tag data, then ESC Q1 and ESC Z.
                    // currentPrinterCommand is not changed, so any reply from the printer lands in
                    // the current state, normally Unknown, and is dropped.
                    StringBuilder sndCommand = new StringBuilder();
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("A");
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("IP0");
                    // The tag bytes are turned into text with the ASCII encoding, which replaces
                    // any byte above 0x7F with '?'. The resulting characters are sent as part of
                    // the command.
                    sndCommand.Append(Encoding.ASCII.GetString(cmd.GetTagData()));
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("Q1");
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("Z");

                    // The method returns as soon as the bytes are handed to the transport, so
                    // success here only means they were sent.
                    this.SendCommand(sndCommand.ToString());
                    logger.Info("command sent, no reponse is expected from the printer {0}", sndCommand.ToString());
                    resparam[0] = cmd;
                    resparam[1] =null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending write tag data command {0}", err);
                    throw;
                }
            }

            return resparam;
        }

        /// <summary>
        /// processes a PrintTagCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendPrintTagCommand(Command command)
        {
            logger.Info("SendPrintTagCommand called {0}", command);
            // This cast runs before the lock and the try, so a command of another type throws
            // before anything is logged as an error.
            logger.Info("Print count {0}", ((PrintTagCommand)command).Count.ToString());
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    PrintTagCommand tagCommand = (PrintTagCommand)command;
                    // The tag id and tag data are only logged here; BatchPrinting receives the
                    // whole command and takes what it needs from it.
                    if (tagCommand.PrintLabel.GetTagId() != null)
                    {
                        logger.Info("Tag id : " + Encoding.ASCII.GetString(tagCommand.PrintLabel.GetTagId()));
                    }
                    else
                    {
                        logger.Info("tagCommand.PrintLabel.GetTagId() is null");
                    }
                    if (tagCommand.PrintLabel.GetTagData() != null)
                    {
                        logger.Info("Tad data : " + Encoding.ASCII.GetString(tagCommand.PrintLabel.GetTagData()));
                    }
                    else
                    {
                        logger.Info("tagCommand.PrintLabel.GetTagData() is null");
                    }

                    logger.Info("Text field and barcode field count : " + tagCommand.PrintLabel.TextFieldsAndBarcodes.Count);

                    //check if increment info is valid
                    if (tagCommand.FieldIncrements == null)
                    {
                        // A missing increment table is only logged. Printing continues, with no
                        // increments checked.
                        logger.Error("******** the fieldIncrement is null ***************");
                    }
                    else
                    {
                        foreach (KeyValuePair<string, FieldIncrementInfo> incField in tagCommand.FieldIncrements)
                        {
                            if(incField.Equals(null))
                            {
                                logger.Error("******** the incField is null ***************");
                            }
                            logger.Info("Increment field key : " + incField.Key);
                            logger.Info("Increment field value.startpos : " + incField.Value.StartPosition);
                            logger.Info("Increment field value.endpos : " + incField.Value.EndPosition);
                            logger.Info("Increment field value.increment : " + incField.Value.Increment);
                            logger.Info("Increment field value.incrementformat : " + incField.Value.IncrementFormat.ToString("G"));

                            // Each increment must have StartPosition <= EndPosition. For example,
                            // start 5 and end 3 returns an InvalidParameter error before anything
                            // is sent to the printer, and entries after it are not examined.
                            if (incField.Value.StartPosition > incField.Value.EndPosition)
                            {
                                //return command error
                                resparam[0] = command;
                                resparam[1] = new CommandError(ErrorCode.InvalidParameter, "Invalid increment start and end position. Start position must be <= end position", ErrorCode.InvalidParameter.Value.ToString(), null);
                                return resparam;
                            }
                        }
                    }
                    
                    // currentTemplateNo is 0 unless SetCurrentPrintTemplateName, an
                    // AddPrintTemplate that left exactly one template, or the XML file set it.
                    // GetTemplateFormatNo also yields 0 for a template without a format number, so
                    // such a template cannot be printed.
                    if (this.persistantProperty.currentTemplateNo <= 0)
                    {
                        logger.Info("Print template name not exist: Please set current Template first : '" + this.persistantProperty.currentTemplate + "'");
                        
                        //return command error
                        resparam[0] = command;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, "No current print template", ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }

                    // The standardized template is built from a fresh copy read from the printer,
                    // which costs a name listing plus a template read. The array that call returns
                    // is not examined, so when the name is missing BatchPrinting receives a
                    // command whose Response is unset.
                    GetStandardizedPrintTemplateCommand standardTemplateCmd = new GetStandardizedPrintTemplateCommand(this.persistantProperty.currentTemplate);
                    this.SendGetStandardisePrintTemplateCommand(standardTemplateCmd);

                    // BatchPrinting receives this layer and does the sending. Any exception it
                    // throws is logged and rethrown by the catch below.
                    BatchPrinting batchPrinting = new BatchPrinting(this, this.logger);
                    batchPrinting.PrintTag(tagCommand, this.persistantProperty.currentTemplateNo, standardTemplateCmd);
                    
                    // Response is set only once PrintTag returns without throwing.
                    tagCommand.Response = new PrintTagResponse();

                    resparam[0] = tagCommand;
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending print tag command {0}", err);
                    throw;
                }
                finally
                {
                    // sbplMode is set back to true on every exit, including the early error
                    // returns above.
                    this.sbplMode = true;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes a GetTagDataCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendGetTagDataCommand(Command command)
        {
            logger.Info("SendGetTagDataCommand called {0}", command);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    GetTagDataCommand cmd = (GetTagDataCommand)command;
                    StringBuilder sndCommand = new StringBuilder();
                    //request printer to read RFID tag info

                    if (this.isNXPrinter)
                    {
                        // NX printers get ESC A, DC2 "PJ,U1,NO", ESC Z; other printers get ESC A,
                        // ESC IP1, ESC Z. The NX reply is later read as comma-separated fields,
                        // the other reply as the text between STX and ETX.
                        sndCommand.Append(CommandConstants.ESC);
                        sndCommand.Append("A");
                        sndCommand.Append(CommandConstants.DC2);
                        sndCommand.Append("PJ");
                        sndCommand.Append(",U1,NO");
                        sndCommand.Append(CommandConstants.ESC);
                        sndCommand.Append("Z");
                    }
                    else
                    {
                        sndCommand.Append(CommandConstants.ESC);
                        sndCommand.Append("A");
                        sndCommand.Append(CommandConstants.ESC);
                        sndCommand.Append("IP1");
                        sndCommand.Append(CommandConstants.ESC);
                        sndCommand.Append("Z");
                    }
                    // Cleared before sending, so that a reply carrying "EPC_Tag_Err", which
                    // ProcessGetTagDataResponse turns into an empty string, cannot be mistaken for
                    // data left over from an earlier read.
                    this.readTagData = "";
                    // The state must be set before the send; a reply arriving earlier would go to
                    // the Unknown case and be dropped.
                    currentPrinterCommand = ProviderCommand.GetTagDataCommand;
                    this.SendCommand(sndCommand.ToString());
                    logger.Info("command sent, some reponse is expected from the printer {0}", sndCommand.ToString());
                    // A timeout is reported as TagNotFound, the same error as a reply that carries
                    // no tag.
                    if (!this.callCompleteEvent.WaitOne(this.dataWaitTime, true))
                    {
                        currentPrinterCommand = ProviderCommand.Unknown;
                        logger.Error("No response for GetTagDataCommand");
                        if (logger.CurrentLevel >= EventLevel.Info)
                            logger.Info("No response for GetTagDataCommand");
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.TagNotFound, "Tag not in field", ErrorCode.TagNotFound.Value.ToString(), null);
                        return resparam;
                    }
                    // readTagData holds the hex text as received, and its ASCII bytes are what
                    // gets returned. For example, a reply body "3034" gives the four bytes of the
                    // characters '3', '0', '3' and '4', not two decoded bytes.
                    if (this.readTagData.Length > 0)
                    {
                        cmd.Response = new GetTagDataResponse(Encoding.ASCII.GetBytes(this.readTagData));
                        resparam[0] = cmd;
                        resparam[1] = null;
                    }
                    else
                    {
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.TagNotFound, "Tag not in field", ErrorCode.TagNotFound.Value.ToString(), null);
                    }
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending get tag data command {0}", err);
                    throw;
                }
            }

            return resparam;
        }

        /// <summary>
        /// processes an ApplyPropertyProfileCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendApplyPropertyProfileCommand(Command command)
        {
            // The cast is outside the lock and try, so a wrong command type throws before any
            // logging in the catch.
            ApplyPropertyProfileCommand cmd = (ApplyPropertyProfileCommand)command;
            logger.Info("ApplyPropertyProfileCommand called {0}", cmd);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    foreach (KeyValuePair<PropertyKey, object> kvp in cmd.PropertyProfile)
                    {
                        // Each property is applied in turn. The first value rejected ends the
                        // command with its error, and the profile is not stored.
                        string result = SetProperty(kvp.Key.PropertyName, kvp.Value is string[] ? String.Join(",", (string[])kvp.Value) : kvp.Value.ToString());
                        // Properties applied before a failing one stay changed in the printer and
                        // in properties; the early return only skips the remaining entries and the
                        // profile store.
                        if (result != "")
                        {
                            resparam[0] = cmd;
                            resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                            return resparam;
                        }
                    }
                    // The profile is remembered only after every entry succeeded.
                    // SendGetCurrentPropertyProfileCommand replaces it with a freshly built
                    // profile anyway.
                    currentProfile = cmd.PropertyProfile;
                    cmd.Response = new ApplyPropertyProfileResponse();
                    resparam[0] = cmd;
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in applying property profile command {0}", err);
                    throw;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes a GetCurrentPropertyProfileCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendGetCurrentPropertyProfileCommand(Command command)
        {
            GetCurrentPropertyProfileCommand cmd = (GetCurrentPropertyProfileCommand)command;
            logger.Info("GetCurrentPropertyProfileCommand called {0}", cmd);
            object[] resparam = new object[2];
            lock (this)
            {
                try
                {
                    // Built from the cached properties without contacting the printer.
                    // GetCurrentPropertyProfile catches its own errors, so a partial profile can
                    // come back with no error.
                    currentProfile = GetCurrentPropertyProfile();
                    resparam[0] = cmd;
                    cmd.Response = new GetCurrentPropertyProfileResponse(currentProfile);
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in getting current property profile command {0}", err);
                    throw;
                }
            }
            return resparam;
        }
       
         /// <summary>
        /// handles a VendorDefinedCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendVendorDefinedCommand(Command command)
        {
            VendorDefinedCommand cmd = (VendorDefinedCommand)command;
            logger.Info("SendVendorDefinedCommand called {0}", cmd);

            // Becomes true only for commands that must go out at once. Commands that only append
            // to cmdBuffer leave it false, so nothing is sent until a later PRINT or another
            // sending command.
            bool isSndCommand = false;
            object[] resparam = new object[2];
            lock (this)
            {
                try
                {
                    //validate the command parameters
                    String VerifyMsg = cmdVerifier.VerifyCommandParameters(cmd.Name, cmd.VendorDefinedParameters);
                    // The verifier returns an empty or blank message when the parameters are
                    // acceptable. Anything else becomes the error text, and nothing is sent or
                    // buffered.
                    if (VerifyMsg.Trim().Length > 0)
                    {
                        resparam[0] = cmd;
                        // This error code differs from the one used below for ADD_GEN2_RFID_TAG
                        // build failures, so a caller can tell a verification failure from a build
                        // failure.
                        ErrorCode errCode = new ErrorCode(1073741825, "Error in processing vendor defined command");
                        resparam[1] = new CommandError(errCode, VerifyMsg, errCode.Value.ToString(), null);
                        return resparam;
                    }

                    // Default response for every command. Branches that report data replace it
                    // with their own response and reply table.
                    cmd.Response = new VendorDefinedResponse("SATO", new VendorSpecificInformation());

                    // Names are upper-cased before comparison, so they are case-insensitive. A
                    // name that passes verification but matches no branch sends nothing and
                    // returns success.
                    if (cmd.Name.ToUpper() == "SET_PRINT_QTY")
                    {
                        // SET_PRINT_QTY and the ADD_ commands append to cmdBuffer, which keeps
                        // growing across calls until PRINT sends it or a replacing command
                        // discards it.
                        string setPrintQtyCmdStr = cmdHelper.DeriveSetPrintQtyCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(setPrintQtyCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "GET_PRINTER_STATUS")
                    {
                        // Sent at once as a bare ENQ and independent of cmdBuffer. The result is
                        // either the "xx-text" string from DecodeStatus or "99-Response timeout".
                        String printerStatus = SendGetPrinterStatusCommand();
                        cmd.Response = new VendorDefinedResponse("PRINTER_STATUS", new VendorSpecificInformation());
                        logger.Info("Printer status = " + printerStatus, cmd.Response);
                        cmd.Response.VendorDefinedReplies = new VendorSpecificInformation();
                        cmd.Response.VendorDefinedReplies.Add("PRINTER_STATUS", printerStatus);
                    }
                    else if (cmd.Name.ToUpper() == "SND_SBPL_CMD")
                    {
                        // SND_SBPL_CMD replaces everything buffered with the given command text
                        // and sends it, so fragments added earlier are lost.
                        cmdBuffer = new StringBuilder();
                        cmdBuffer.Append(cmdHelper.DeriveSndSbplCommand(cmd.VendorDefinedParameters));
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "CLR_CMD_BUFF")
                    {
                        // Drops everything buffered without sending it.
                        cmdBuffer = new StringBuilder();
                    }
                    else if (cmd.Name.ToUpper() == "GET_CMD_BUFF")
                    {
                        cmd.Response = new VendorDefinedResponse("COMMAND_BUFFER", new VendorSpecificInformation());
                        cmd.Response.VendorDefinedReplies = new VendorSpecificInformation();
                        // ESC characters are shown as "[ESC]". The send path below turns "[ESC]"
                        // back into ESC, so text copied from this reply can be passed back through
                        // SND_SBPL_CMD.
                        cmd.Response.VendorDefinedReplies.Add("COMMAND_BUFFER",cmdBuffer.ToString().Replace(CommandConstants.ESC.ToString(), "[ESC]"));
                    }
                    else if (cmd.Name.ToUpper() == "PRINT")
                    {
                        // PRINT adds nothing of its own; it only sends what the ADD_ and similar
                        // commands have buffered.
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "VENDOR_COMMAND_HELP")
                    {
                        // The help text is looked up by the single parameter value;
                        // VENDOR_COMMAND_LIST below returns every entry instead.
                        String cmdHelpMsg = cmdVerifier.GetCommandHelp(cmdHelper.GetSingleParamValue(cmd.VendorDefinedParameters));

                        cmd.Response = new VendorDefinedResponse("VENDOR_COMMAND_HELP", new VendorSpecificInformation());
                        cmd.Response.VendorDefinedReplies = new VendorSpecificInformation();
                        cmd.Response.VendorDefinedReplies.Add("VENDOR_COMMAND_HELP",cmdHelpMsg);
                    }
                    else if (cmd.Name.ToUpper() == "VENDOR_COMMAND_LIST")
                    {
                        Hashtable cmdHelpMsg = cmdVerifier.GetCommandList();
                        cmd.Response = new VendorDefinedResponse("SATO", new VendorSpecificInformation());
                        cmd.Response.VendorDefinedReplies = new VendorSpecificInformation();
                        // Each hashtable key becomes a reply entry holding its value's ToString.
                        // Hashtable enumeration order is not defined, so the entries come back in
                        // no set order.
                        foreach (String key in cmdHelpMsg.Keys)
                        {
                            cmd.Response.VendorDefinedReplies.Add(key, cmdHelpMsg[key].ToString());    
                        }
                    }
                    else if (cmd.Name.ToUpper() == "ADD_BARCODE")
                    {
                        string addBcCmdStr = cmdHelper.DeriveAddBarcodeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addBcCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_EAN128_BARCODE")
                    {
                        string addBcCmdStr = cmdHelper.DeriveAddEAN128BarcodeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addBcCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_CODE93_BARCODE")
                    {
                        string addBcCmdStr = cmdHelper.DeriveAddCODE93BarcodeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addBcCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_CODE128_BARCODE")
                    {
                        string addBcCmdStr = cmdHelper.DeriveAddCODE128BarcodeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addBcCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_BOOKLAND_BARCODE")
                    {
                        string addBcCmdStr = cmdHelper.DeriveAddBooklandBarcodeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addBcCmdStr);
                    } 
                    else if (cmd.Name.ToUpper() == "ADD_POSTNET_BARCODE")
                    {
                        string addBcCmdStr = cmdHelper.DeriveAddPostnetBarcodeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addBcCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_QR_BARCODE")
                    {
                        string addBcCmdStr = cmdHelper.DeriveAddQRBarcodeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addBcCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_MAXI_BARCODE")
                    {
                        string addBcCmdStr = cmdHelper.DeriveAddMaxiBarcodeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addBcCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_PDF417_BARCODE")
                    {
                        string addBcCmdStr = cmdHelper.DeriveAddPDF417BarcodeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addBcCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_DATA_MATRIX_BARCODE")
                    {
                        string addBcCmdStr = cmdHelper.DeriveAddDataMatrixBarcodeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addBcCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_TEXT")
                    {
                        string addTextCmdStr = cmdHelper.DeriveAddTextCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addTextCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_OUTLINE_TEXT")
                    {
                        string addOutLineExtCmdStr = cmdHelper.DeriveAddOutlineTextCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addOutLineExtCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_CG_TEXT")
                    {
                        string addCGTextCmdStr = cmdHelper.DeriveAddCGTextCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addCGTextCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_KANJI_TEXT")
                    {
                        string addKanjiTextCmdStr = cmdHelper.DeriveAddKanjiTextCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addKanjiTextCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "MEM_CARD_DEFAULT")
                    {
                        // Memory card commands start a fresh buffer holding only their own text
                        // and send it immediately, discarding any buffered fields.
                        String memCardDefaultCmdStr = cmdHelper.DeriveMemCardDefaultCommand(cmd.VendorDefinedParameters);
                        cmdBuffer = new StringBuilder();
                        cmdBuffer.Append(memCardDefaultCmdStr);
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "PRINT_MEM_CARD_STATUS")
                    {
                        String printMemCardStatusCmdStr = cmdHelper.DerivePrintMemCardStatusCommand(cmd.VendorDefinedParameters);
                        cmdBuffer = new StringBuilder();
                        cmdBuffer.Append(printMemCardStatusCmdStr);
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "CLEAR_MEM_CARD_CONTENT")
                    {
                        String clearMemCardContentCmdStr = cmdHelper.DeriveClearMemCardContentCommand(cmd.VendorDefinedParameters);
                        cmdBuffer = new StringBuilder();
                        cmdBuffer.Append(clearMemCardContentCmdStr);
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "FORM_OVERLAY_REGISTER")
                    {
                        // Overlay registration and recall append to the buffer like the ADD_
                        // commands and go out with the next sending command.
                        String registerOverlayCmdStr = cmdHelper.DeriveRegisterOverlayCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(registerOverlayCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "FORM_OVERLAY_RECALL")
                    {
                        String recallOverlayCmdStr = cmdHelper.DeriveRecallOverlayCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(recallOverlayCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "FORMAT_RECALL")
                    {
                        String recallFormatCmdStr = cmdHelper.DeriveRecallFormatCommand(cmd.VendorDefinedParameters);
                        cmdBuffer = new StringBuilder();
                        cmdBuffer.Append(recallFormatCmdStr);
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "CALENDAR_SETTING")
                    {
                        String calendarSettingCmdStr = cmdHelper.DeriveCalendarSettingCommand(cmd.VendorDefinedParameters);
                        cmdBuffer = new StringBuilder();
                        cmdBuffer.Append(calendarSettingCmdStr);
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "CALENDAR_PRINT")
                    {
                        String calendarPrintCmdStr = cmdHelper.DeriveCalendarPrintCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(calendarPrintCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_SEQUENTIAL_NUMBER")
                    {
                        String addSeqPrintCmdStr = cmdHelper.DeriveAddSequentialNoCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addSeqPrintCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "RULER_AND_FRAME_PRINT")
                    {
                        String rulerAndFrameCmdStr = cmdHelper.DeriveRulerAndFramePrintCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(rulerAndFrameCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "RECALL_GRAPHIC")
                    {
                        String memCardCmdStr = cmdHelper.DeriveRecallGraphicCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(memCardCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_RFID_TAG")
                    {
                        String addTagCmdStr = cmdHelper.DeriveAddRFIDTagCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addTagCmdStr);
                    }
                    else if (cmd.Name.ToUpper() == "ADD_GEN2_RFID_TAG")
                    {
                        // Only this branch catches helper errors itself and returns them as a
                        // CommandError carrying the exception message. An exception from any other
                        // helper call reaches the outer catch and is rethrown.
                        try
                        {
                            String addGen2TagCmdStr = cmdHelper.DeriveAddGen2RFIDTagCommand(cmd.VendorDefinedParameters);
                            cmdBuffer.Append(addGen2TagCmdStr);
                        }
                        catch (Exception exp)
                        {
                            resparam[0] = cmd;
                            ErrorCode errCode1 = new ErrorCode(1073741826, "Error in processing vendor defined command");
                            resparam[1] = new CommandError(errCode1, exp.Message, errCode1.Value.ToString(), null);
                            return resparam;
                        } 
                    }
                    else if (cmd.Name.ToUpper() == "GET_MODULE_STATUS")
                    {
                        // The reply table is filled from rfidProps, not from the returned text.
                        // After a timeout it therefore shows whatever rfidProps held from an
                        // earlier reply.
                        String moduleStatus = SendGetModuleStatusCommand();
                        cmd.Response = new VendorDefinedResponse(cmd.Name, new VendorSpecificInformation());
                        logger.Info("Module status = " + moduleStatus, cmd.Response);
                        cmd.Response.VendorDefinedReplies = new VendorSpecificInformation();
                        cmd.Response.VendorDefinedReplies.Add("RFID_MODULE_FW_VERSION", rfidProps.firmwareVersion);
                        cmd.Response.VendorDefinedReplies.Add("RFID_MODULE_SW_SERIAL_NO", rfidProps.swSerialNo);
                        cmd.Response.VendorDefinedReplies.Add("RFID_MODULE_FPGA_VERSION", rfidProps.fpgaVersion);
                        cmd.Response.VendorDefinedReplies.Add("RFID_MODULE_DSP_VERSION", rfidProps.dspVersion);
                        cmd.Response.VendorDefinedReplies.Add("RFID_MODULE_OUTPUT_POWER", rfidProps.outputPower);
                        cmd.Response.VendorDefinedReplies.Add("RFID_MODULE_INTERNAL_RETRY", rfidProps.internalRetry);
                    }
                    else if (cmd.Name.ToUpper() == "SET_ANTENNA_OUTPUT_POWER")
                    {
                        // Antenna power and RFID configuration replace the buffer and send at
                        // once, like the memory card commands.
                        string outputPowerCmd = cmdHelper.DeriveSetAntennaOutputPowerCommand(cmd.VendorDefinedParameters);
                        cmdBuffer = new StringBuilder();
                        cmdBuffer.Append(outputPowerCmd);
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "RFID_CONFIGURATION")
                    {
                        string rfidConfigurationCmd = cmdHelper.DeriveRfidConfigurationCommand(cmd.VendorDefinedParameters);
                        cmdBuffer = new StringBuilder();
                        cmdBuffer.Append(rfidConfigurationCmd);
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "ADD_EPC_TRADEMARK")
                    {
                        string addEPCTrademarkCmd = cmdHelper.DeriveAddEPCTrademarkCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(addEPCTrademarkCmd);
                    }
                    else if (cmd.Name.ToUpper() == "START_READ_TAG_DATA_AND_PRINT")
                    {
                        // START_ and END_READ_TAG_DATA_AND_PRINT both only append; whatever sits
                        // between them goes out with the next sending command.
                        string startReadTAGCmd = cmdHelper.DeriveStartReadTagDataAndPrintCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(startReadTAGCmd);
                    }
                    else if (cmd.Name.ToUpper() == "END_READ_TAG_DATA_AND_PRINT")
                    {
                        string endReadTAGCmd = cmdHelper.DeriveEndReadTagDataAndPrintCommand(cmd.VendorDefinedParameters);
                        cmdBuffer.Append(endReadTAGCmd);
                    }
                    else if (cmd.Name.ToUpper() == "SET_LABEL_SIZE")
                    {
                        // SET_LABEL_SIZE also replaces the buffer and sends at once; the built
                        // text is logged before sending.
                        String setLabelSizeCmdStr = cmdHelper.DeriveSetLabelSizeCommand(cmd.VendorDefinedParameters);
                        logger.Info("Set label size command : " + setLabelSizeCmdStr);
                        cmdBuffer = new StringBuilder();
                        cmdBuffer.Append(setLabelSizeCmdStr);
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "MEM_AREA_ENLARGE")
                    {
                        String setMemoryAreaCmdStr = cmdHelper.DeriveMemoryAreaEnlargeCommand(cmd.VendorDefinedParameters);
                        cmdBuffer = new StringBuilder();
                        cmdBuffer.Append(setMemoryAreaCmdStr);
                        isSndCommand = true;
                    }
                    else if (cmd.Name.ToUpper() == "SET_SWITCH_MODE_DELAY")
                    {
                        String delay = cmdHelper.GetSingleParamValue(cmd.VendorDefinedParameters);
                        // The delay is parsed with int.Parse, so a non-numeric value throws and
                        // the outer catch rethrows it.
                        switchModeDelay = int.Parse(delay);
                    }
                    else if (cmd.Name.ToUpper() == "SET_XML_PRINTER")
                    {
                        String input = cmdHelper.GetSingleParamValue(cmd.VendorDefinedParameters);
                        // Any value other than exactly "1" turns the flag off.
                        xmlPrinter = input == "1";
                    }
                    
                    //send out contents in cmdBuffer
                    if (isSndCommand)
                    {
                        // The buffer is emptied before the send, so if SendCommand throws, the
                        // buffered text is gone.
                        StringBuilder commandStr = new StringBuilder();
                        commandStr.Append(cmdBuffer.ToString());
                        cmdBuffer = new StringBuilder();

                        // "[ESC]" placeholders from callers become real ESC characters before the
                        // framing checks run.
                        string tmpStr = commandStr.ToString().Replace("[ESC]", (CommandConstants.ESC.ToString()));
                        commandStr = new StringBuilder();
                        StringBuilder tmpCmdSB = new StringBuilder();
                        tmpCmdSB.Append(CommandConstants.ESC);
                        tmpCmdSB.Append('A');
                        tmpCmdSB.Append(CommandConstants.ESC);
                        // ESC A is prepended only when the text contains no ESC A ESC anywhere.
                        // For example, "<ESC>H0100<ESC>Z" becomes "<ESC>A<ESC>H0100<ESC>Z", and
                        // because it already holds ESC Z nothing is appended.
                        if (tmpStr.IndexOf(tmpCmdSB.ToString()) < 0)
                        {
                            commandStr.Append(CommandConstants.ESC);
                            commandStr.Append('A');
                        }
                        commandStr.Append(tmpStr);

                        tmpCmdSB = new StringBuilder();
                        tmpCmdSB.Append(CommandConstants.ESC);
                        tmpCmdSB.Append('Z');
                        // ESC Z is appended only when the text contains none, so a buffer that
                        // already ends with ESC Z is sent as it stands.
                        if (tmpStr.IndexOf(tmpCmdSB.ToString()) < 0)
                        {
                            commandStr.Append(tmpCmdSB.ToString());
                        }

                        tmpStr = commandStr.ToString();

                        // No state is set and no reply is awaited. Any printer answer goes to the
                        // current state, normally Unknown, and is dropped.
                        this.SendCommand(tmpStr);
                        logger.Info("command sent, no reponse is expected from the printer {0}", tmpStr.ToString());
                    }
                    else
                    {
                        logger.Info("no command need to be sent");
                    }
                    resparam[0] = cmd;
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending vendor defined command {0}", err);
                    throw err;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes an UpgradeFirmwareCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendUpgradeFirmwareCommand(Command command)
        {
            UpgradeFirmwareCommand cmd = (UpgradeFirmwareCommand)command;
            logger.Info("UpgradeFirmwareCommand called {0}", cmd);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    StringBuilder cmdBuff = new StringBuilder();
                    string result = "";
                    FirmwareUpgradeProgressEvent updateProcessEvent = null;
                    String modulePath = "";
                    String moduleContent = "";
                    String rupOnePath = "";
                    String rupOneContent = "";
                    String rupTwoPath = "";
                    String rupTwoContent = "";
                    String rupThreePath = "";
                    String rupThreeContent = "";

                    // Each of the four patterns must match at least one file in the folder, and
                    // the first match is used. Directory.GetFiles throws for a folder that does
                    // not exist, and the catch rethrows that exception.
                    if (Directory.GetFiles(cmd.FirmwareUpgradePath, @"*BOOT.RPU").Length == 0)
                    {
                        result = "One of the firmware upgrade file is missing '" + Path.Combine(cmd.FirmwareUpgradePath, @"*BOOT.RPU") + "'";
                        logger.Info(result);
                    }
                    else
                    {
                        modulePath = Directory.GetFiles(cmd.FirmwareUpgradePath, @"*BOOT.RPU")[0];
                    }
                    if (Directory.GetFiles(cmd.FirmwareUpgradePath, @"*1.RPU").Length == 0)
                    {
                        result = "One of the firmware upgrade file is missing '" + Path.Combine(cmd.FirmwareUpgradePath, @"*1.RPU") + "'";
                        logger.Info(result);
                    }
                    else
                    {
                        rupOnePath = Directory.GetFiles(cmd.FirmwareUpgradePath, @"*1.RPU")[0];
                    }
                    if (Directory.GetFiles(cmd.FirmwareUpgradePath, @"*2.RPU").Length == 0)
                    {
                        result = "One of the firmware upgrade file is missing '" + Path.Combine(cmd.FirmwareUpgradePath, @"*2.RPU") + "'";
                        logger.Info(result);
                    }
                    else
                    {
                        rupTwoPath = Directory.GetFiles(cmd.FirmwareUpgradePath, @"*2.RPU")[0];
                    }
                    if (Directory.GetFiles(cmd.FirmwareUpgradePath, @"*3.RPU").Length == 0)
                    {
                        result = "One of the firmware upgrade file is missing '" + Path.Combine(cmd.FirmwareUpgradePath, @"*3.RPU") + "'";
                        logger.Info(result);
                    }
                    else
                    {
                        rupThreePath = Directory.GetFiles(cmd.FirmwareUpgradePath, @"*3.RPU")[0];
                    }

                    // When several files are missing, result holds the message for the last one
                    // checked. Nothing has been sent to the printer at this point.
                    if (result.Length > 0)
                    {
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }

                    // NX printers are refused only after the file checks, so a folder with missing
                    // files reports those first.
                    if (this.isNXPrinter)
                    {
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, "Command not supported for CLNX printer", ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }

                    // The same EOT followed by "1" opens the transfer and precedes each later
                    // file.
                    cmdBuff.Append(CommandConstants.EOT);
                    cmdBuff.Append("1");
                    String eot = cmdBuff.ToString();

                    // The files are read as text and sent as strings through SendCommand, so the
                    // bytes on the wire depend on how ProviderHelper.GetBytes encodes those
                    // characters.
                    moduleContent = this.GetFileContent(modulePath);
                    rupOneContent = this.GetFileContent(rupOnePath);
                    rupTwoContent = this.GetFileContent(rupTwoPath);
                    rupThreeContent = this.GetFileContent(rupThreePath);

                    //send out command to activate firmware upgrade
                    cmdBuff = new StringBuilder();
                    // The DL command is framed by ESC A and ESC Z and gets no wait of its own. The
                    // state is already the EOT state, so any reply to it goes to
                    // ProcessUpgradeFirmwareResponse.
                    cmdBuff.Append(CommandConstants.ESC);
                    cmdBuff.Append("A");
                    cmdBuff.Append(CommandConstants.ESC);
                    cmdBuff.Append("DL");
                    cmdBuff.Append(CommandConstants.ESC);
                    cmdBuff.Append("Z");
                    this.currentPrinterCommand = ProviderCommand.UpgradeFirwareVersion_SendEOT;
                    this.SendCommand(cmdBuff.ToString());
                    logger.Info("command sent, no reponse is expected from the printer {0}", cmdBuff.ToString());

                    // A progress notification at 0 goes out through the parent printer before any
                    // file data is sent.
                    updateProcessEvent = new FirmwareUpgradeProgressEvent(EventLevel.Info, "Start of firmware update", 0);
                    this.handleAsynchronousFirmwareUpdate(updateProcessEvent);

                    int i = 1;
                    // Progress is reported against all four files; the boot module counts as sent
                    // before the three RUP files send their progress events.
                    int totalLen = moduleContent.Length + rupOneContent.Length + rupTwoContent.Length + rupThreeContent.Length;
                    int sentLen = 0;
                    // delay(100, 100) sleeps once for 100 ms before the first EOT.
                    this.delay(100, 100);
                    this.SendCommand(eot);

                    // This first wait uses dataWaitTime; the waits inside the loop below use a
                    // fixed 8000 ms.
                    if (!this.callCompleteEvent.WaitOne(this.dataWaitTime, true))
                    {
                        this.currentPrinterCommand = ProviderCommand.Unknown;
                        result = "No response for UpgradeFirmwareCommand after sending EOT command";
                        logger.Info(result);
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }
                    // The boot module goes out whole with no wait for a reply, while the state is
                    // still the EOT state. Its length is counted as sent before the first progress
                    // report.
                    this.SendCommand(moduleContent);
                    sentLen = moduleContent.Length;

                    // i starts at 1 from above, so the loop sends the three RUP files in the order
                    // 1, 2, 3, each preceded by its own EOT and reply wait.
                    for (; i <= 3; i++)
                    {
                        string content = "";
                        if (i == 1)
                            content = rupOneContent;
                        if (i == 2)
                            content = rupTwoContent;
                        if (i == 3)
                            content = rupThreeContent;


                        this.delay(100, 100);
                        // The EOT reply is an STX/ETX frame; the reply to the content is ACK or
                        // NAK, read in the content phase below.
                        this.currentPrinterCommand = ProviderCommand.UpgradeFirwareVersion_SendEOT;
                        this.SendCommand(eot);
                        logger.Info("command sent, some reponse is expected from the printer {0}", cmdBuff.ToString());
                        // The fixed 8000 ms here is not affected by the "Request Timeout"
                        // property.
                        if (!this.callCompleteEvent.WaitOne(8000, true))
                        {
                            this.currentPrinterCommand = ProviderCommand.Unknown;
                            result = "No response for UpgradeFirmwareCommand after sending EOT command";
                            logger.Info(result);
                            resparam[0] = cmd;
                            resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                            return resparam;
                        }
                        this.delay(100, 100);
                        // From this point a reply is read as ACK or NAK rather than as a frame.
                        this.currentPrinterCommand = ProviderCommand.UpgradeFirwareVersion_SendFirmwareContent;
                        while (content.Length > 0)
                        {
                            // Content goes out in chunks of at most 1024 characters. For example,
                            // a 2500-character file is sent as 1024, 1024 and 452 characters.
                            String sendCnt = content.Substring(0, Math.Min(1024, content.Length));
                            this.SendCommand(sendCnt);
                            if (content.Length > sendCnt.Length)
                                content = content.Substring(sendCnt.Length);
                            else
                                content = "";

                            sentLen = sentLen + sendCnt.Length;
                            // Progress is a fraction of all four files. With totalLen 10000 and a
                            // 4000-character boot module, the first full chunk of RUP 1 gives 5024
                            // of 10000, reported as 0.5024.
                            this.raiseFirmwareUpdateProgressEvent(totalLen, sentLen);
                        }
                        this.SendCommand(content);

                        // An ACK that arrived while chunks were still being sent has already set
                        // the AutoResetEvent, so this wait returns at once. A NAK never sets the
                        // event, so a rejected file appears here as a timeout after 8 s.
                        if (!this.callCompleteEvent.WaitOne(8000, true))
                        {
                            this.currentPrinterCommand = ProviderCommand.Unknown;
                            result = "No response for UpgradeFirmwareCommand after sending RUP " + i + " content";
                            logger.Info(result);
                            resparam[0] = cmd;
                            resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                            return resparam;
                        }
                    }
                    this.delay(100, 100);

                    // RebootPrinter waits up to 8 s for a framed reply and returns a non-empty
                    // message on timeout, which becomes the error here.
                    result = this.RebootPrinter();
                    if (result.Length > 0)
                    {
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }

                    cmd.Response = new UpgradeFirmwareResponse();

                    resparam[0] = cmd;
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending upgrade firmware command {0}", err);
                    throw;
                }
                finally
                {
                    // Cleared on every exit, so replies after the upgrade are dropped rather than
                    // parsed as firmware frames.
                    this.currentPrinterCommand = ProviderCommand.Unknown;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes a GetCurrentPrintTemplateNameCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendGetCurrentPrintTemplateNameCommand(Command command)
        {
            logger.Info("SendGetCurrentPrintTemplateName called {0}", command);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    GetCurrentPrintTemplateNameCommand cmd = (GetCurrentPrintTemplateNameCommand)command;
                    // Each count and each existence check is a full list-names round trip of up to
                    // 30 s, so this method can wait twice.
                    int templateCount = this.PrintTemplateCount();
                    if(templateCount > 0)
                    {
                        // Checks the stored name against the printer's current list; the printer
                        // is not asked which template is current.
                        bool templateExist = this.PrintTemplateNameExist(this.persistantProperty.currentTemplate);
                        if (templateExist)
                        {
                            logger.Info("Print template found. Template name : " + this.persistantProperty.currentTemplate);
                        }
                        else
                        {
                            logger.Info("Print template not found. Template name : " + this.persistantProperty.currentTemplate);
                            // When the stored template is gone, both cached names are cleared, but
                            // currentTemplateNo and the XML file keep their old values.
                            this.persistantProperty.currentTemplate = "";
                            this.properties.currentTemplate = "";
                        }
                    }
                    else
                    {
                        this.persistantProperty.currentTemplate = "";
                        this.properties.currentTemplate = "";
                    }
                    logger.Info("Current print template name = " + this.persistantProperty.currentTemplate);
                    cmd.Response = new GetCurrentPrintTemplateNameResponse(this.persistantProperty.currentTemplate);
                    resparam[0] = cmd;
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending get current print template command {0}", err);
                    throw;
                }
                finally
                {
                    // Reset so that late replies to the nested list requests are discarded.
                    this.currentPrinterCommand = ProviderCommand.Unknown;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes a SetCurrentPrintTemplateNameCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendSetCurrentPrintTemplateNameCommand(Command command)
        {
            logger.Info("SendSetCurrentPrintTemplateName called {0}", command);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    SetCurrentPrintTemplateNameCommand cmd = (SetCurrentPrintTemplateNameCommand)command;
                    // Response is filled before the check, so it is present even when the error
                    // slot holds TemplateNotFound.
                    cmd.Response = new SetCurrentPrintTemplateNameResponse();
                    resparam[0] = cmd;
                    // Matching is exact and case-sensitive, against listed names that have had \x1
                    // and \x8 removed and been trimmed.
                    if (this.PrintTemplateNameExist(cmd.TemplateName))
                    {
                        this.persistantProperty.currentTemplate = cmd.TemplateName;
                        // Reads the template back from the printer to take the number after ESC
                        // YS,. A template without one gives 0, which SendPrintTagCommand later
                        // rejects.
                        this.persistantProperty.currentTemplateNo = this.GetTemplateFormatNo(cmd.TemplateName);
                        this.properties.currentTemplate = cmd.TemplateName;
                        // The new name and number are written to "<deviceId>.xml", so they survive
                        // a reconnect through Open.
                        this.SavePersistantProperty(this.persistantProperty);
                        resparam[1] = null;
                    }
                    else
                    {
                        resparam[1] = new CommandError(ErrorCode.TemplateNotFound, "SetCurrentPrintTemplateName not found in printer", ErrorCode.TemplateNotFound.Value.ToString(), null);
                    }
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending get current print template command {0}", err);
                    throw;
                }
                finally
                {
                    this.currentPrinterCommand = ProviderCommand.Unknown;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes a GetAllPrintTemplateNamesCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendGetAllPrintTemplateNamesCommand(Command command)
        {
            logger.Info("SendGetAllPrintTemplateNamesCommand called {0}", command);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    // Cleared here because ProcessGetAllPrintTemplateNamesResponse only appends.
                    // After a NAK the list stays empty and the call still succeeds.
                    this.printTemplateNames.Clear();
                    string result = "";
                    GetAllPrintTemplateNamesCommand cmd = (GetAllPrintTemplateNamesCommand)command;
                    StringBuilder sndCommand = new StringBuilder();

                    //format "/G," with comma, 1 is fixed parameter for specifying ".LBL" Template
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("A");
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("/G");
                    sndCommand.Append(",1");
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("Z");
                    this.readTagData = "";
                    currentPrinterCommand = ProviderCommand.GetAllPrintTemplateNames;
                    this.SendCommand(sndCommand.ToString());
                    logger.Info("command sent, some reponse is expected from the printer {0}", sndCommand.ToString());
                    // This 30-second wait applies to every caller, including
                    // PrintTemplateNameExist and PrintTemplateCount.
                    if (!this.callCompleteEvent.WaitOne(this.dataWaitTime4ListTemplates, true))
                    {
                        currentPrinterCommand = ProviderCommand.Unknown;
                        result = "No response for SendGetAllPrintTemplateNamesCommand";
                        logger.Error(result);
                        if (logger.CurrentLevel >= EventLevel.Info)
                            logger.Info(result);
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }
                    // A reply without names gives a response with an empty collection and no
                    // error.
                    cmd.Response = new GetAllPrintTemplateNamesResponse(this.printTemplateNames);
                    resparam[0] = cmd;
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending get all print template names command {0}", err);
                    throw;
                }
                finally
                {
                    currentPrinterCommand = ProviderCommand.Unknown;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes a GetPrintTemplateCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendGetPrintTemplateCommand(Command command)
        {
            logger.Info("SendGetPrintTemplateCommand called {0}", command);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    // Also clears the template name list; GetAllPrintTemplateNames refills it on
                    // its next call.
                    this.printTemplateNames.Clear();
                    string result = "";
                    GetPrintTemplateCommand cmd = (GetPrintTemplateCommand)command;
                    StringBuilder sndCommand = new StringBuilder();

                    //format "/G," with comma, 4 is fixed parameter for specifying printer template
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("A");
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("/G");
                    sndCommand.Append(",4,");
                    // The name has \x1 and \x8 removed and is trimmed, the same cleaning applied
                    // to listed names, before it goes after "/G,4,".
                    sndCommand.Append(cmd.TemplateName.Replace("\x1", "").Replace('\x8'.ToString(),"").Trim());
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("Z");
                    this.readTagData = "";
                    // Reset so that a NAK received now, not one left from an earlier command,
                    // decides the result below.
                    this.ackStatus = '\0';
                    currentPrinterCommand = ProviderCommand.GetPrintTemplate;
                    this.SendCommand(sndCommand.ToString());
                    logger.Info("command sent, some reponse is expected from the printer {0}", sndCommand.ToString());
                    if (!this.callCompleteEvent.WaitOne(this.dataWaitTime, true))
                    {
                        currentPrinterCommand = ProviderCommand.Unknown;
                        result = "No response for SendGetPrintTemplateCommand";
                        logger.Error(result);
                        if (logger.CurrentLevel >= EventLevel.Info)
                            logger.Info(result);
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }
                    // A NAK yields an empty template with no error. Callers that parse it then
                    // find no ESC YS, and no fields.
                    if (this.ackStatus == CommandConstants.NAK)
                    {
                        cmd.Response = new GetPrintTemplateResponse(new byte[0]);
                    }
                    else
                    {
                        // printTemplate is the cleaned frame body from
                        // ProcessGetPrintTemplateResponse, with "[/G,4]" removed and ESC ESC Z
                        // reduced to ESC Z.
                        cmd.Response = new GetPrintTemplateResponse(Encoding.ASCII.GetBytes(this.printTemplate));
                    }
                    resparam[0] = cmd;
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending get print template command {0}", err);
                    throw;
                }
                finally
                {
                    currentPrinterCommand = ProviderCommand.Unknown;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes a GetAllPrintTemplatesCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendGetAllPrintTemplatesCommand(Command command)
        {
            logger.Info("SendGetAllPrintTemplatesCommand called {0}", command);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    // A new collection each call, because ProcessGetAllPrintTemplatesResponse only
                    // adds to it.
                    this.printTemplates = new Collection<byte[]>();
                    string result = "";
                    GetAllPrintTemplatesCommand cmd = (GetAllPrintTemplatesCommand)command;
                    StringBuilder sndCommand = new StringBuilder();
                    //format "/G," with comma, 2 is fixed parameter for specifying SBPL Template
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("A");
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("/G");
                    sndCommand.Append(",2");
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("Z");
                    this.readTagData = "";
                    currentPrinterCommand = ProviderCommand.GetAllPrintTemplates;
                    this.SendCommand(sndCommand.ToString());
                    logger.Info("command sent, some reponse is expected from the printer {0}", sndCommand.ToString());
                    // Unlike the name list, this read waits only dataWaitTime, 8000 ms by default.
                    if (!this.callCompleteEvent.WaitOne(this.dataWaitTime, true))
                    {
                        currentPrinterCommand = ProviderCommand.Unknown;
                        result = "No response for SendGetAllPrintTemplatesCommand";
                        logger.Error(result);
                        if (logger.CurrentLevel >= EventLevel.Info)
                            logger.Info(result);
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }
                    // A NAK reply sets the event without adding templates, so the response then
                    // holds an empty collection.
                    cmd.Response = new GetAllPrintTemplatesResponse(this.printTemplates);
                    resparam[0] = cmd;
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending get print template command {0}", err);
                    throw;
                }
                finally
                {
                    currentPrinterCommand = ProviderCommand.Unknown;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes a RemovePrintTemplateCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendRemovePrintTemplateCommand(Command command)
        {
            logger.Info("SendRemovePrintTemplateCommand called {0}", command);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    this.ackStatus = '\0';
                    String result = "";
                    RemovePrintTemplateCommand cmd = (RemovePrintTemplateCommand)command;
                    StringBuilder sndCommand = new StringBuilder();

                    String printTemplateStr = "";

                    // The name is checked with a list-names round trip before anything is removed.
                    if (!this.PrintTemplateNameExist(cmd.TemplateName))
                    {
                        result = "The template name '" + cmd.TemplateName + "' does not exist";
                        logger.Error(result);
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }

                    // The template is read back only to learn its format number, because removal
                    // works by number, not by name.
                    GetPrintTemplateCommand printTemplateCmd = new GetPrintTemplateCommand(cmd.TemplateName);
                    this.SendGetPrintTemplateCommand(printTemplateCmd);
                    if (printTemplateCmd.Response != null)
                    {
                        printTemplateStr = Encoding.ASCII.GetString(printTemplateCmd.Response.GetTemplate());
                    }

                    int formatNo = 0;
                    String formatNoStr = "";
                    // The number runs from just after ESC YS, up to the next ESC. For example,
                    // "<ESC>YS,012<ESC>..." gives "012" and then 12.
                    int formatNoHeader = printTemplateStr.IndexOf(CommandConstants.ESC + "YS,");
                    logger.Info("formatNoHeader : " + formatNoHeader.ToString());
                    if (formatNoHeader < 0)
                    {
                        this.currentPrinterCommand = ProviderCommand.Unknown;
                        result = "Invalid template content";
                        logger.Error(result);
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }
                    // With no ESC after the header, IndexOf returns -1, the length goes negative
                    // and Substring throws, which the catch rethrows.
                    formatNoStr = printTemplateStr.Substring(formatNoHeader, printTemplateStr.IndexOf(CommandConstants.ESC, formatNoHeader + 1) - formatNoHeader);
                    logger.Info("Format no string : " + formatNoStr);
                    formatNoStr = formatNoStr.Replace(CommandConstants.ESC + "YS,", "");
                    logger.Info("Format no string : " + formatNoStr);

                    // int.Parse drops leading zeros and throws FormatException for non-numeric
                    // text.
                    formatNo = int.Parse(formatNoStr);

                    //format "/R," with comma, 1 is fixed parameter which mean SBPL Template
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("A");
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("/R");
                    sndCommand.Append(",1,");
                    // The number is written with ToString, so a template holding "012" is removed
                    // with "12".
                    sndCommand.Append(formatNo.ToString());
                    sndCommand.Append(CommandConstants.ESC);
                    sndCommand.Append("Z");
                    this.currentPrinterCommand = ProviderCommand.RemovePrintTemplate;
                    this.SendCommand(sndCommand.ToString());
                    logger.Info("command sent, some reponse is expected from the printer {0}", sndCommand.ToString());
                    // Waits up to 15 s for ProcessRemovePrintTemplateResponse, which signals on
                    // ACK, on NAK or on any other packet.
                    if (!this.callCompleteEvent.WaitOne(this.dataWaitTime4RemoveTemplate, true))
                    {
                        currentPrinterCommand = ProviderCommand.Unknown;
                        result = "No response for SendRemovePrintTemplateCommand";
                        logger.Error(result);
                        if (logger.CurrentLevel >= EventLevel.Info)
                            logger.Info(result);
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }

                    // Only a NAK counts as failure. An ACK, or a packet with neither, leaves
                    // ackStatus as ACK or '\0', and the removal is reported as done.
                    if (this.ackStatus == CommandConstants.NAK)
                    {
                        result = "NAK response from the printer";
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }
                    cmd.Response = new RemovePrintTemplateResponse();
                    resparam[0] = cmd;
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending remove print template command {0}", err);
                    throw;
                }
                finally
                {
                    currentPrinterCommand = ProviderCommand.Unknown;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes a AddPrintTemplateCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendAddPrintTemplateCommand(Command command)
        {
            logger.Info("SendAddPrintTemplateCommand called {0}", command);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    this.ackStatus = '\0';
                    String result = "";
                    AddPrintTemplateCommand cmd = (AddPrintTemplateCommand)command;
                    // The template bytes are read as ASCII text so that the ESC-prefixed markers
                    // can be found with IndexOf.
                    String cmdStr = Encoding.ASCII.GetString(cmd.GetTemplate());
                    logger.Info("Print template string : " + cmdStr);
                    int formatNo = 0;
                    int formatNoReplaced = 0;
                    String formatNoStr = "";
                    String templateNameStr = "";
                    int formatNoHeader = cmdStr.IndexOf(CommandConstants.ESC + "YS,");
                    int templateNameHeader = cmdStr.IndexOf(CommandConstants.ESC + "/Y,");
                    logger.Info("formatNoHeader : " + formatNoHeader.ToString());
                    logger.Info("templateNameHeader : " + templateNameHeader.ToString());
                    // Both the format number marker ESC YS, and the name marker ESC /Y, must be
                    // present; otherwise nothing is sent.
                    if (formatNoHeader < 0 || templateNameHeader < 0)
                    {
                        this.currentPrinterCommand = ProviderCommand.Unknown;
                        result = "Invalid template content";
                        logger.Error(result);
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }

                    formatNoStr = cmdStr.Substring(formatNoHeader, cmdStr.IndexOf(CommandConstants.ESC, formatNoHeader + 1) - formatNoHeader);
                    logger.Info("Format no string : " + formatNoStr);
                    formatNoStr = formatNoStr.Replace(CommandConstants.ESC + "YS,", "");
                    logger.Info("Format no string : " + formatNoStr);

                    formatNo = int.Parse(formatNoStr);

                    // The name runs from ESC /Y, to the next ESC, with trailing NUL and space
                    // characters trimmed. For example, "<ESC>/Y,LABEL1 <ESC>" gives "LABEL1".
                    templateNameStr = cmdStr.Substring(templateNameHeader, cmdStr.IndexOf(CommandConstants.ESC, templateNameHeader + 1) - templateNameHeader);
                    templateNameStr = templateNameStr.TrimEnd(new char[] { '\0', ' ' });
                    logger.Info("Template name string : " + templateNameStr);
                    templateNameStr = templateNameStr.Replace(CommandConstants.ESC + "/Y,", "");
                    logger.Info("Check for existent of the print template name '" + templateNameStr + "'");

                    //check for existent of the print template name
                    if (this.PrintTemplateNameExist(templateNameStr))
                    {
                        // A name already on the printer is refused rather than overwritten.
                        this.currentPrinterCommand = ProviderCommand.Unknown;
                        result = "The template name '" + templateNameStr + "' already exist";
                        logger.Error(result);
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, result, ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }
                    logger.Info("Template name '" + templateNameStr + "' does not exist");
                    
                    //check for existent of the print format no
                    //find another format now exist for the print format
                    logger.Info("Get available format no");
                    // Returns formatNo itself when it is free or when no templates can be read;
                    // otherwise the next free number above it.
                    formatNoReplaced = this.GetAvailableTemplateFormatNo(formatNo);
                    logger.Info("Available format no : " + formatNoReplaced.ToString());
                    // When the number had to change, every ESC YS, followed by the original text
                    // is rewritten. For example, "<ESC>YS,012", with 12 and 13 taken, becomes
                    // "<ESC>YS,14".
                    if (formatNoReplaced != formatNo)
                    {
                        String findString = CommandConstants.ESC.ToString() + "YS," + formatNoStr;
                        String replaceString = CommandConstants.ESC.ToString() + "YS," + formatNoReplaced.ToString();
                        logger.Info("findString : " + findString);
                        logger.Info("replaceString : " + replaceString);
                        cmdStr = cmdStr.Replace(findString, replaceString);
                    }

                    // No reply is awaited for this state, and ProcessReturnCommand neither parses
                    // nor clears rxString while the state holds.
                    this.currentPrinterCommand = ProviderCommand.AddPrintTemplate;
                    this.SendCommand(cmdStr);
                    logger.Info("command sent, no reponse is expected from the printer {0}", cmdStr.ToString());
                    // The count comes from a new list request sent right after the template. When
                    // it is exactly one, the new template becomes current and is saved; otherwise
                    // the current template stays as it was.
                    if (this.PrintTemplateCount() == 1)
                    {
                        persistantProperty.currentTemplate = templateNameStr;
                        properties.currentTemplate = templateNameStr;
                        persistantProperty.currentTemplateNo = formatNoReplaced;
                        this.SavePersistantProperty(this.persistantProperty);
                    }
                    cmd.Response = new AddPrintTemplateResponse();
                    resparam[0] = cmd;
                    resparam[1] = null;
                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending add print template command {0}", err);
                    throw err;
                }
                finally
                {
                    currentPrinterCommand = ProviderCommand.Unknown;
                }
            }
            return resparam;
        }

        /// <summary>
        /// processes a GetStandardizedPrintTemplateCommand
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public object[] SendGetStandardisePrintTemplateCommand(Command command)
        {
            logger.Info("SendGetStandardisePrintTemplateCommand called {0}", command);
            object[] resparam = new object[2];

            lock (this)
            {
                try
                {
                    GetStandardizedPrintTemplateCommand cmd = (GetStandardizedPrintTemplateCommand)command;
                    GetPrintTemplateCommand getPrintTemplateCmd = new GetPrintTemplateCommand(cmd.TemplateName);

                    // One list-names round trip comes before the template read, and a missing name
                    // returns an error without reading.
                    if (!this.PrintTemplateNameExist(cmd.TemplateName))
                    {
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, "The template name '" + cmd.TemplateName + "' does not exist", ErrorCode.UnknownError.Value.ToString(), null);
                        return resparam;
                    }

                    String printTemplateStr = "";

                    this.SendGetPrintTemplateCommand(getPrintTemplateCmd);
                    // Response is null only after a read timeout. A NAK gives an empty template,
                    // which parses to no fields and an empty result.
                    if (getPrintTemplateCmd.Response != null)
                    {
                        printTemplateStr = Encoding.ASCII.GetString(getPrintTemplateCmd.Response.GetTemplate());
                    }
                    else
                    {
                        resparam[0] = cmd;
                        resparam[1] = new CommandError(ErrorCode.UnknownError, "Error in retrieving template '" + cmd.TemplateName + "'", ErrorCode.UnknownError.Value.ToString(), null);    
                        return resparam;
                    }

                    // Each field in the template starts with ESC /X,, and the loop below finds
                    // these markers in order.
                    String findStr = CommandConstants.ESC.ToString() + "/X,";

                    int fieldFoundAt = 0;
                    String fieldCmdString = "";
                    PrintTemplateField field = null;
                    Collection<PrintTemplateField> templateFields = new Collection<PrintTemplateField>();

                    //read field by field
                    while (true)
                    {
                        fieldCmdString = "";
                        // The search resumes one character after the previous match, so each ESC
                        // /X, is visited exactly once.
                        fieldFoundAt = printTemplateStr.IndexOf(findStr, fieldFoundAt);

                        if (fieldFoundAt < 0)
                        {
                            break;
                        }

                        int fieldFoundAtEnd = printTemplateStr.IndexOf(CommandConstants.ESC.ToString() + "/X", fieldFoundAt + 1);
                        // The text from the match to the end of the template is split on commas.
                        // Part 1 is the format, part 2 the sequence, and part 3 the name followed
                        // by ESC-led details up to the next comma.
                        fieldCmdString = printTemplateStr.Substring(fieldFoundAt);
                        String name = "";
                        String x_pos = "";
                        String y_pos = "";
                        // A field without a rotation command is not rotated.
                        String angle_str = "0";
                        // For "<ESC>/X,1,2,PRICE<ESC>%1<ESC>H0100<ESC>V0050<ESC>L0102<ESC>XM..."
                        // the parts are "1", "2" and "PRICE<ESC>%1...", so the name is "PRICE" and
                        // the details start at "<ESC>%1".
                        String[] cmdStrList = fieldCmdString.Split(",".ToCharArray());
                        String fieldFormat = cmdStrList[1];
                        String fieldSeq = cmdStrList[2];    //this is field sequence, impossible to use since it cannot reflect the offline file

                        // A part 3 without ESC makes IndexOf return -1 and Substring throw, and
                        // fewer than four parts make the indexing throw. Either way the whole
                        // command ends with that exception.
                        name = cmdStrList[3].Substring(0, cmdStrList[3].IndexOf(CommandConstants.ESC));
                        // Only details that start with rotation ESC %, horizontal ESC H or
                        // vertical ESC V become text or barcode fields. Otherwise an ESC IP0 start
                        // makes an RFID field, and anything else is skipped.
                        String fieldDetailSub = cmdStrList[3].Substring(cmdStrList[3].IndexOf(CommandConstants.ESC));

                        //get field type and rotation angle
                        if (fieldDetailSub.StartsWith(CommandConstants.ESC.ToString() + "%") || fieldDetailSub.StartsWith(CommandConstants.ESC.ToString() + "H") || fieldDetailSub.StartsWith(CommandConstants.ESC.ToString() + "V"))
                        {
                            int angle_i = fieldDetailSub.IndexOf(CommandConstants.ESC.ToString() + "%");
                            if (angle_i >= 0)
                            {
                                // Rotation digits 1, 2 and 3 become 90, 180 and 270, and any other
                                // digit, such as 0, is kept as written. The skip of three
                                // characters that follows assumes a single digit.
                                angle_str = fieldDetailSub.Substring(angle_i, fieldDetailSub.IndexOf(CommandConstants.ESC, angle_i + 1) - angle_i);
                                angle_str = angle_str.Replace(CommandConstants.ESC + "%", "");
                                if (angle_str == "1")
                                {
                                    angle_str = "90";
                                }
                                else if (angle_str == "2")
                                {
                                    angle_str = "180";
                                }
                                else if (angle_str == "3")
                                {
                                    angle_str = "270";
                                }

                                fieldDetailSub = fieldDetailSub.Substring(angle_i + 3);
                            }

                            int x_pos_i = fieldDetailSub.IndexOf(CommandConstants.ESC.ToString() + "H");
                            if (x_pos_i >= 0)
                            {
                                // X is the text between ESC H and the next ESC, and the
                                // six-character skip assumes four digits. In the example,
                                // "<ESC>H0100" gives "0100".
                                x_pos = fieldDetailSub.Substring(x_pos_i, fieldDetailSub.IndexOf(CommandConstants.ESC, x_pos_i + 1) - x_pos_i);
                                x_pos = x_pos.Replace(CommandConstants.ESC + "H", "");
                                fieldDetailSub = fieldDetailSub.Substring(x_pos_i + 6);
                            }

                            int y_pos_i = fieldDetailSub.IndexOf(CommandConstants.ESC.ToString() + "V");
                            if (y_pos_i >= 0)
                            {
                                // Y is read the same way from ESC V, so "<ESC>V0050" gives "0050",
                                // and the skip leaves "<ESC>L0102...".
                                y_pos = fieldDetailSub.Substring(y_pos_i, fieldDetailSub.IndexOf(CommandConstants.ESC, y_pos_i + 1) - y_pos_i);
                                y_pos = y_pos.Replace(CommandConstants.ESC + "V", "");
                                fieldDetailSub = fieldDetailSub.Substring(y_pos_i + 6);
                            }

                            //handle text font info e.g text size, bold etc    
                            string textWidthMultiplier = "1";
                            string textHeightMultiplier = "1";
                            int text_i = fieldDetailSub.IndexOf(CommandConstants.ESC + "L");
                            if (text_i >= 0)
                            {
                                // After ESC L, the first two digits become the height multiplier
                                // and the rest the width. In the example, "0102" gives height "01"
                                // and width "02", later parsed as 1 and 2.
                                String textInfo = fieldDetailSub.Substring(text_i, fieldDetailSub.IndexOf(CommandConstants.ESC, text_i + 1) - text_i);
                                textInfo = textInfo.Replace(CommandConstants.ESC + "L", "");
                                textWidthMultiplier = textInfo.Substring(2);
                                textHeightMultiplier = textInfo.Substring(0, 2);
                                fieldDetailSub = fieldDetailSub.Substring(text_i + 6);
                            }
                            else
                            {
                                textWidthMultiplier = "1";
                                textHeightMultiplier = "1";
                            }

                            //barcode field
                            if (this.IsBarcodeField(fieldDetailSub))
                            {
                                // Once the position and size commands are skipped, the remaining
                                // details decide the kind of field: ESC B, ESC D or ESC VC mean
                                // barcode, and everything else becomes a text field.
                                String barcodetype = "Barcode";
                                String tmpBarcodeType = getBarcodeType(fieldDetailSub);
                                if (!tmpBarcodeType.Equals(""))
                                {
                                    // The label reads "Barcode (CODE39 (Ratio 1:3)) Variable" for
                                    // a known type and "BarcodeVariable" when getBarcodeType
                                    // returns "".
                                    barcodetype = barcodetype + " (" + tmpBarcodeType + ") ";
                                }
                                barcodetype = barcodetype + "Variable";

                                // Positions and angle are parsed here, so a field missing ESC H or
                                // ESC V passes "" to float.Parse, which throws and ends the whole
                                // command.
                                field = new BarcodeField(
                                    name,
                                    barcodetype,
                                    new VariableDataDescription(DataFormat.Alphanumeric, true, 99, new Regex("")),
                                    FieldIncrementOption.None,
                                    new Collection<string>(),
                                    float.Parse(y_pos),
                                    float.Parse(x_pos),
                                    long.Parse(angle_str),
                                    "",
                                    0,
                                    0,
                                    new VendorSpecificInformation()); //vendor defined info

                                templateFields.Add(field);
                            }
                            else
                            {
                                logger.Info(x_pos + ":" + y_pos + ":" + angle_str + ":" + textHeightMultiplier + ":" + textWidthMultiplier);

                                // Text fields get the same fixed VariableDataDescription as
                                // barcodes, plus the multipliers parsed from ESC L, which are 1
                                // and 1 when that command is absent.
                                field = new TextField(
                                    name,
                                    "Text Variable",
                                    new VariableDataDescription(DataFormat.Alphanumeric, true, 99, new Regex("")),
                                    FieldIncrementOption.None,
                                    new Collection<string>(),
                                    float.Parse(y_pos),
                                    float.Parse(x_pos),
                                    long.Parse(angle_str),
                                    "",
                                    long.Parse(textWidthMultiplier),
                                    long.Parse(textHeightMultiplier),
                                    0,
                                    false,
                                    false,
                                    false,
                                    false,
                                    false,
                                    new VendorSpecificInformation()); //vendor defined info

                                templateFields.Add(field);
                            }

                        }
                        else if (this.IsRFIDField(fieldDetailSub))
                        {
                            // RFID fields carry no position, angle or size.
                            field = new RfidField(
                                name,
                                "RFID Variable",
                                new VariableDataDescription(DataFormat.Alphanumeric, true, 99, new Regex("")),
                                FieldIncrementOption.None,
                                new Collection<string>(),
                                new VendorSpecificInformation()); //vendor defined info

                            templateFields.Add(field);
                        }

                        fieldFoundAt = fieldFoundAt + 1;
                    }

                    // Fields are returned in the order their markers appear in the template.
                    cmd.Response = new GetStandardizedPrintTemplateResponse(templateFields);

                    logger.Info("No of standardize print template field returned : {0}", cmd.Response.StandardizedTemplate.Count);

                    resparam[0] = cmd;
                    resparam[1] = null;

                }
                catch (Exception err)
                {
                    logger.Error("Failed in sending get standardized print template command {0}", err);
                    throw;
                }
            }
            return resparam;
        }

        /// <summary>
        /// returns properties of device
        /// </summary>
        public ProviderProperty Properties
        {
            get{ return this.properties; }
        }
        #endregion

        #region local functions

        /// <summary>
        /// transmit data to printer
        /// </summary>
        /// <param name="toSend"></param>
        internal void SendCommand(string toSend)
        {
            try
            {
                // The whole command, control characters included, is logged at Info level.
                if (logger.CurrentLevel >= EventLevel.Info)
                    logger.Info("Sending:" + toSend);
                // ProviderHelper.GetBytes turns the string into the bytes that go on the wire.
                transport.Send(ProviderHelper.GetBytes(toSend));
            }
            catch (TransportException err)
            {
                // The log line prefers the inner exception's message, and the original
                // TransportException is rethrown unchanged.
                if (err.InnerException != null)
                {
                    logger.Error("Transport Send:" + err.InnerException.Message);
                }
                else
                {
                    logger.Error("Transport Send:" + err.Message);
                }
                throw;
            }
            finally
            {
                // Runs after every send, successful or not.
                this.sbplMode = true;
            }
        }

        /// <summary>
        /// Get firmware version from printer
        /// </summary>
        private void SendGetFirmwareVersionCommand()
        {
            // SOH "SB" DC2 "PC" is sent with the state set to GetFirmwareCommand. Open waits for
            // the answer on enquiryEvent, not on callCompleteEvent.
            lock (this)
            {
                StringBuilder cmdBuff = new StringBuilder();
                cmdBuff.Append(CommandConstants.SOH);
                cmdBuff.Append("SB");
                cmdBuff.Append(CommandConstants.DC2);
                cmdBuff.Append("PC");
                this.currentPrinterCommand = ProviderCommand.GetFirmwareCommand;
                this.SendCommand(cmdBuff.ToString());
            }
        }

        /// <summary>
        /// send get printer status command and obtain status result from printer
        /// </summary>
        /// <returns></returns>
        private String SendGetPrinterStatusCommand()
        {
            // Takes no lock of its own; its caller, SendVendorDefinedCommand, already holds the
            // instance lock.
            String result = "";
            StringBuilder cmdBuff = new StringBuilder();
            // The status query is the single ENQ character, with no ESC A or ESC Z framing.
            cmdBuff.Append(CommandConstants.ENQ);
            this.currentPrinterCommand = ProviderCommand.GetPrinterStatus;
            this.SendCommand(cmdBuff.ToString());

            //sleep a while to wait for state change
            System.Threading.Thread.Sleep(500);

            logger.Info("get printer status command sent, some reponse is expected from the printer {0}", cmdBuff.ToString());
            // A reply that arrives during the 500 ms sleep has already set the AutoResetEvent, so
            // this wait then returns at once.
            if (!this.callCompleteEvent.WaitOne(this.dataWaitTime, true))
            {
                currentPrinterCommand = ProviderCommand.Unknown;
                logger.Error("No response for GetPrinterStatusCommand");
                if (logger.CurrentLevel >= EventLevel.Info)
                    logger.Info("No response for GetPrinterStatusCommand");
                // Has the same shape as DecodeStatus results, two characters, a dash and text, so
                // callers get one format either way.
                result = "99-Response timeout";
            }
            else
            {
                result = this.printerStatus;
            }
            return result;
        }

        /// <summary>
        /// send get module status command and obtain result from printer
        /// </summary>
        /// <returns></returns>
        private String SendGetModuleStatusCommand()
        {
            String result = "";
            StringBuilder cmdBuff = new StringBuilder();
            // The query text comes from cmdHelper; this method only sends it and waits.
            cmdBuff.Append(this.cmdHelper.DeriveGetModuleStatusCommand());
            currentPrinterCommand = ProviderCommand.GetModuleStatus;
            this.SendCommand(cmdBuff.ToString());
            logger.Info("get module status command sent, some reponse is expected from the printer {0}", cmdBuff.ToString());
            // On timeout the old rfidProps values stay. On success, ProcessGetModuleStatusResponse
            // has already cut the new ones before the event was set.
            if (!this.callCompleteEvent.WaitOne(this.dataWaitTime, true))
            {
                currentPrinterCommand = ProviderCommand.Unknown;
                logger.Error("No response for SendGetModuleStatusCommand");
                if (logger.CurrentLevel >= EventLevel.Info)
                    logger.Info("No response for SendGetModuleStatusCommand");
                result = "99-Response timeout";
            }
            else
            {
                result = this.moduleStatus;
            }
            return result;
        }

        /// <summary>
        /// send command to get supported air protocol
        /// </summary>
        /// <returns></returns>
        private String SendGetSupportedAirProtocolCommand()
        {
            //reset properties
            properties.airProtocolSupported = new String[] { };

            String result = "";
            StringBuilder cmdBuff = new StringBuilder();

            try
            {
                cmdBuff.Append(CommandConstants.ESC);
                cmdBuff.Append("A");
                cmdBuff.Append(CommandConstants.ESC);
                cmdBuff.Append("/A");
                cmdBuff.Append(",0");       //"0": Supported protocol
                cmdBuff.Append(CommandConstants.ESC);
                cmdBuff.Append("Z");
                // The state is set before the send, so ProcessGetSupportedAirProtocolResponse
                // parses the reply and fills airProtocolSupported.
                currentPrinterCommand = ProviderCommand.GetSupportedAirProtocol;
                this.SendCommand(cmdBuff.ToString());
                logger.Info("get supported air protocol command sent, some reponse is expected from the printer {0}", cmdBuff.ToString());
                // A timeout returns the message without throwing. Open ignores it, and
                // SendGetPropertyCommand turns it into an error.
                if (!this.callCompleteEvent.WaitOne(this.dataWaitTime, true))
                {
                    result = "No response for SendGetSupportedAirProtocolCommand";
                    logger.Error(result);
                    return result;
                }
                if (properties.airProtocolSupported == null)
                {
                    return "NAK response received from the printer";
                }
            }
            catch (Exception err)
            {
                logger.Error("Failed in sending get supported air protocol command {0}", err);
                throw err;
            }
            finally
            {
                // Reset on every exit, so a late reply is dropped instead of staying in rxString.
                currentPrinterCommand = ProviderCommand.Unknown;
            }
            return "";
        }

        /// <summary>
        /// send command to get current air protocol in use
        /// </summary>
        /// <returns></returns>
        private String SendGetCurrentAirProtocolCommand()
        {
            //reset properties
            properties.airProtocolInUse = new String[] { };

            String result = "";
            StringBuilder cmdBuff = new StringBuilder();
            try
            {
                cmdBuff.Append(CommandConstants.ESC);
                cmdBuff.Append("A");
                cmdBuff.Append(CommandConstants.ESC);
                cmdBuff.Append("/A");
                cmdBuff.Append(",1");       //"1": protocol in use now
                cmdBuff.Append(CommandConstants.ESC);
                cmdBuff.Append("Z");
                // The state is set before the send, so ProcessGetCurrentAirProtocolResponse parses
                // the reply and fills airProtocolInUse.
                currentPrinterCommand = ProviderCommand.GetCurrentAirProtocol;
                this.SendCommand(cmdBuff.ToString());
                logger.Info("get current air protocol in use command sent, some reponse is expected from the printer {0}", cmdBuff.ToString());
                // A timeout returns the message rather than throwing, as with the
                // supported-protocol query.
                if (!this.callCompleteEvent.WaitOne(this.dataWaitTime, true))
                {
                    result = "No response for SendGetCurrentAirProtocolCommand";
                    logger.Error(result);
                    return result;
                }
                if (properties.airProtocolInUse == null)
                {
                    return "NAK response received from the printer";
                }
            }
            catch (Exception err)
            {
                logger.Error("Failed in sending get current air protocol in use command {0}", err);
                throw err;
            }
            finally
            {
                currentPrinterCommand = ProviderCommand.Unknown;
            }

            return "";
        }

        /// <summary>
        /// send command to set current air protocol in use
        /// </summary>
        /// <param name="airProtocol"></param>
        /// <returns></returns>
        private String SendSetCurrentAirProtocolCommand(String airProtocol)
        {
            String result = "";
            StringBuilder cmdBuff = new StringBuilder();

            try
            {
                ackStatus = '\0';
                int airProtocolNo = -1;
                // Only these four exact, case-sensitive names are accepted, mapped to 0 through 3.
                // For example, "GEN 2" sends ESC A, ESC /A,2,2, ESC Z.
                if ("EPC Class 0" == airProtocol)
                {
                    airProtocolNo = 0;
                }
                else if ("EPC Class 1" == airProtocol)
                {
                    airProtocolNo = 1;
                }
                else if ("GEN 2" == airProtocol)
                {
                    airProtocolNo = 2;
                }
                else if ("EPC Class 1.19(UCODE)" == airProtocol)
                {
                    airProtocolNo = 3;
                }

                // An unknown name returns an error before anything is sent. Because SetProperty
                // joins arrays with commas, a value such as "GEN 2,EPC Class 1" also ends here.
                if (airProtocolNo < 0)
                {
                    result = "Wrong air protocol specified '" + airProtocol + "'";
                    return result;
                }

                cmdBuff.Append(CommandConstants.ESC);
                cmdBuff.Append("A");
                cmdBuff.Append(CommandConstants.ESC);
                cmdBuff.Append("/A");
                cmdBuff.Append(",2," + airProtocolNo.ToString());
                cmdBuff.Append(CommandConstants.ESC);
                cmdBuff.Append("Z");
                currentPrinterCommand = ProviderCommand.SetCurrentAirProtocol;
                this.SendCommand(cmdBuff.ToString());
                logger.Info("set current air protocol in use command sent, some reponse is expected from the printer {0}", cmdBuff.ToString());
                // Waits for ProcessSetCurrentAirProtocolResponse, which signals on ACK, on NAK or
                // on any other packet.
                if (!this.callCompleteEvent.WaitOne(this.dataWaitTime, true))
                {
                    result = "No response for SendSetCurrentAirProtocolCommand";
                    logger.Error(result);
                    return result;
                }
                // Only a NAK fails. An ACK or an unrecognised packet counts as success, and
                // SetProperty then caches the new value.
                if (ackStatus == CommandConstants.NAK)
                {
                    result = "NAK response from the printer";
                    return result;
                }
            }
            catch (Exception err)
            {
                logger.Error("Failed in sending set current air protocol in use command {0}", err);
                throw err;
            }
            finally
            {
                currentPrinterCommand = ProviderCommand.Unknown;
            }
            return "";
        }

        /// <summary>
        /// Checks to see if the selected firmware version is compatible with the current firmware.
        /// </summary>
        internal FirmwareComparisonInformation CheckFirmwareCompatibility(String firmwareLocation)
        {
            //still consider it to be newer version, so always return Newer
            return FirmwareComparisonInformation.NewerVersion;          
        }

        /// <summary>
        /// Sends a reboot command and waits a fixed 8000 ms for ProcessRebootResponse to see an
        /// STX/ETX frame, returning "" on success or a message on timeout. It takes no lock of its
        /// own and runs inside its caller's lock.
        /// </summary>
        internal String RebootPrinter()
        {
            StringBuilder cmdbuff = new StringBuilder();
            String rebootRespString = "";

            // NX printers get DC2 "DC", and the others get ESC A, ESC RS0, ESC Z.
            if (this.isNXPrinter)
            {
                cmdbuff.Append(CommandConstants.DC2);
                cmdbuff.Append("DC");
            }
            else
            {
                cmdbuff.Append(CommandConstants.ESC);
                cmdbuff.Append("A");
                cmdbuff.Append(CommandConstants.ESC);
                cmdbuff.Append("RS");
                cmdbuff.Append("0");
                cmdbuff.Append(CommandConstants.ESC);
                cmdbuff.Append("Z");
            }

            currentPrinterCommand = ProviderCommand.Reboot;
            this.SendCommand(cmdbuff.ToString());
            logger.Info("Reboot command sent, some reponse is expected from the printer {0}", cmdbuff.ToString());
            if (!this.callCompleteEvent.WaitOne(8000, true))
            {
                currentPrinterCommand = ProviderCommand.Unknown;
                rebootRespString = "No response for after sending Reboot command";
                logger.Info(rebootRespString);
                return rebootRespString;
            }

            return "";
        }

        /// <summary>
        /// Read file content
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private String GetFileContent(String fileName)
        {
            String fileContent = "";
            // Opens the file read-only while allowing other readers and reads it whole as text.
            // Closing the reader also closes the FileStream.
            FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            StreamReader stream = new StreamReader(file);
            fileContent = stream.ReadToEnd();
            stream.Close();
            return fileContent;
        }

        /// <summary>
        /// Sleep system to complete delay realization
        /// </summary>
        /// <param name="milliseconds">Total delay time</param>
        /// <param name="interval">Single delay time</param>
        private void delay(int milliseconds, int interval)
        {
            // Sleeps in steps of interval until milliseconds is reached, rounding up: delay(100,
            // 100) sleeps once, and delay(250, 100) sleeps three times for 300 ms. interval must
            // be positive for the loop to advance.
            for (int i = 0; i < milliseconds; i = i + interval)
            {
                System.Threading.Thread.Sleep(interval);
            }
        }

        /// <summary>
        /// Uses responses sent by the printer to keep track of when the printer has become active
        /// </summary>
        private void OnReceiveChar(object source, byte ch)
        {
            // Only a warning is logged; character events are not parsed.
            logger.Warning("Should not come to OnReceiveChar: Length");
        }

        /// <summary>
        /// Uses responses sent by the printer to keep track of when the printer has become active
        /// </summary>
        private void OnReceivePacket(object source, PacketReceivedEventArgs args)
        {
            try
            {
                // Runs on the transport's receive thread while a command thread waits on an event.
                // The first args.count bytes are decoded as ASCII before they are appended.
                logger.Info("In OnReceivePacket: Length {0}", args.count);
                ProcessReturnCommand(Encoding.ASCII.GetString(args.Data, 0, args.count));
            }
            catch (Exception e)
            {
                // Parser exceptions are logged and kept away from the transport. The waiting
                // command then ends by timeout, and rxString keeps whatever was not cleared before
                // the throw.
                logger.Error("In OnReceivePacket:" + e.ToString());
            }
        }

        private void ProcessReturnCommand(string responseString)
        {
            if (logger.CurrentLevel >= EventLevel.Info)
            {
                logger.Info("received string :" + responseString + " time:" + DateTime.Now.ToString("H:m:s:ff"));
                logger.Info("received string in ascii code : " + helper.GetLoggingHexStrFromBytes(Encoding.ASCII.GetBytes(responseString)));
            }

            // A reply can be split across packets, so text accumulates here until a parser finds a
            // full reply and clears it.
            rxString = rxString + responseString;

            // The state that the sending thread set just before its send picks the parser. It is
            // read here without a lock while the sender waits on its event.
            switch (currentPrinterCommand)
            {
                case ProviderCommand.GetFirmwareCommand:
                    this.ProcessGetFirmwareResponse();
                    break;
                case ProviderCommand.GetTagDataCommand:
                    this.ProcessGetTagDataResponse();
                    break;
                case ProviderCommand.GetPrinterStatus:
                    this.ProcessGetStatusResponse();
                    break;
                case ProviderCommand.GetModuleStatus:
                    this.ProcessGetModuleStatusResponse();
                    break;
                // Both upgrade states share one parser, which checks the state again to choose
                // between frame handling and ACK/NAK handling.
                case ProviderCommand.UpgradeFirwareVersion_SendEOT:
                case ProviderCommand.UpgradeFirwareVersion_SendFirmwareContent:
                    this.ProcessUpgradeFirmwareResponse();
                    break;
                case ProviderCommand.Reboot:
                    this.ProcessRebootResponse();
                    break;
                case ProviderCommand.GetCurrentPrintTemplateName:
                    this.ProcessGetCurrentPrintTemplateNameResponse();
                    break;
                case ProviderCommand.SetCurrentPrintTemplateName:
                    this.ProcessSetCurrentPrintTemplateNameResponse();
                    break;
                case ProviderCommand.GetAllPrintTemplateNames:
                    this.ProcessGetAllPrintTemplateNamesResponse();
                    break;
                case ProviderCommand.GetPrintTemplate:
                    this.ProcessGetPrintTemplateResponse();
                    break;
                case ProviderCommand.GetAllPrintTemplates:
                    this.ProcessGetAllPrintTemplatesResponse();
                    break;
                case ProviderCommand.RemovePrintTemplate:
                    this.ProcessRemovePrintTemplateResponse();
                    break;
                case ProviderCommand.GetSupportedAirProtocol:
                    this.ProcessGetSupportedAirProtocolResponse();
                    break;
                case ProviderCommand.GetCurrentAirProtocol:
                    this.ProcessGetCurrentAirProtocolResponse();
                    break;
                case ProviderCommand.SetCurrentAirProtocol:
                    this.ProcessSetCurrentAirProtocolResponse();
                    break;
                // With no command waiting, incoming text is thrown away so it cannot be taken as
                // the start of the next reply.
                case ProviderCommand.Unknown:
                    rxString = "";
                    break;
                // For AddPrintTemplate and any unlisted state, the text stays in rxString unparsed
                // until a later parser clears it.
                case ProviderCommand.AddPrintTemplate:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// process get firmware command
        /// </summary>
        private void ProcessGetFirmwareResponse()
        {
            if (logger.CurrentLevel >= EventLevel.Info)
                logger.Info("Processing get firmware message");
            // The last STX and the first ETX bound the frame. With either missing, the method
            // returns and waits for the next packet; an ETX before the last STX discards
            // everything.
            int headerStringIndex = rxString.LastIndexOf(CommandConstants.STX);
            int trailerIndex = rxString.IndexOf(CommandConstants.ETX);
            if (headerStringIndex < 0)
            {
                return;
            }
            else if (trailerIndex < 0)
            { 
                return;
            }
            else if (trailerIndex <= headerStringIndex)
            {
                rxString = "";
                return;
            }
            // "NX" anywhere in the accumulated text marks the printer as NX for the rest of the
            // connection.
            if (rxString.Contains("NX"))
            {
                this.isNXPrinter = true;
            }
            if (!this.isNXPrinter)
            {
                String versionStr = rxString.Substring(headerStringIndex, trailerIndex - headerStringIndex + 1);
                logger.Info("System version string : " + versionStr);
                logger.Info("Length : " + versionStr.Length.ToString());

                // The non-NX frame, STX and ETX included, must be exactly 52 characters. Any other
                // length is discarded without signalling, so Open times out.
                if (versionStr.Length != 52)
                {
                    rxString = "";
                    return;
                }

                // STX and ETX are replaced with NUL before trimming, NULs then become spaces, and
                // the first 16 characters, trimmed, are taken as the main controller firmware.
                versionStr = versionStr.Replace(CommandConstants.STX, '\0');
                versionStr = versionStr.Replace(CommandConstants.ETX, '\0');
                versionStr = versionStr.Trim().Replace('\0', ' ');
                string mainControllerFirmwareVersion = versionStr.Substring(0, 16).Trim();

                properties.firmware = mainControllerFirmwareVersion;
                logger.Info("Printer firmware : {0}", properties.firmware);
            }
            else
            {
                // NX replies are split into lines on Environment.NewLine, and the first line
                // containing "MAIN FW Ver" gives the firmware; for example "MAIN FW Ver:1.02"
                // gives "1.02". Without such a line, properties.firmware keeps its earlier value.
                String[] lines = rxString.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                foreach (String line in lines)
                {
                    if (line.Contains("MAIN FW Ver"))
                    {
                        String mainControllerFirmwareVersion = line.Replace("MAIN FW Ver:","");
                        properties.firmware = mainControllerFirmwareVersion;
                        logger.Info("Printer firmware : {0}", properties.firmware);
                        break;
                    }
                }
            }
            // deviceId is resolved from the host's MAC address. It names the persistent
            // "<deviceId>.xml" file, so Open must reach this point before that file is read or
            // written.
            deviceId = helper.GetMacAddress(tcpSettings.Host);
            logger.Info("Printer mac address {0}", deviceId);
            rxString = "";
            // enquiryEvent is set only after the device id is known, which releases Open to read
            // the persistence file.
            enquiryEvent.Set();

        }

        /// <summary>
        /// process read tag data from printer response
        /// </summary>
        private void ProcessGetTagDataResponse()
        {
            if (logger.CurrentLevel >= EventLevel.Info)
                logger.Info("Processing get tag data message");

            // Unlike the firmware parser, this one starts at the first STX in the buffer.
            int headerStringIndex = rxString.IndexOf(CommandConstants.STX);
            int trailerIndex = rxString.IndexOf(CommandConstants.ETX);
            if (headerStringIndex < 0)
            {
                return;
            }
            else if (trailerIndex < 0)
            {
                return;
            }
            else if (trailerIndex <= headerStringIndex)
            {
                rxString = "";
                return;
            }
            logger.Info("Received data : {0}", rxString);
            string bufStr = "";
            if (!this.isNXPrinter)
            {
                // For non-NX printers, the tag data is the text between STX and ETX, kept as hex
                // text.
                bufStr = rxString.Substring(headerStringIndex + 1, trailerIndex - (headerStringIndex + 1));
                logger.Info("tagDataInHex : {0}", bufStr);
            }
            else
            {
                // For NX printers, the second comma-separated field of the whole buffer is taken.
                // A reply without a comma throws, OnReceivePacket logs it, and the caller's wait
                // ends in TagNotFound.
                String[] bufStrList = rxString.Split(",".ToCharArray());
                bufStr = bufStrList[1];
                logger.Info("tagDataInHex : {0}", bufStr);
            }
            string tagDataInAsc = bufStr;
            try
            {
                // Decoding is used only to look for "EPC_Tag_Err". If the text is not valid hex,
                // the exception is swallowed and the raw text is searched instead.
                tagDataInAsc = Encoding.ASCII.GetString(ProviderHelper.HexDecode(bufStr));
            }
            catch 
            {
            }
            logger.Info("tagDataInAsc : {0}", tagDataInAsc);
            // An error marker in the decoded text leaves readTagData empty, which
            // SendGetTagDataCommand reports as TagNotFound.
            if (tagDataInAsc.IndexOf("EPC_Tag_Err") >= 0)
            {
                this.readTagData = "";
            }
            else
            {
                this.readTagData = bufStr;
            }
            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process module status from printer response
        /// </summary>
        private void ProcessGetModuleStatusResponse()
        {
            try
            {
                if (logger.CurrentLevel >= EventLevel.Info)
                    logger.Info("Processing get module status message");

                String modulestatus = "";

                // Below 32 characters nothing is parsed, yet the finally block still clears the
                // buffer and signals, so a short first packet ends the wait with an empty status.
                if (rxString.Length >= 32)
                {
                    // string append STX
                    int statusHeaderIndex = -1;
                    int statusTrailerIndex = -1;
                    statusHeaderIndex = rxString.IndexOf(CommandConstants.STX);
                    statusTrailerIndex = rxString.IndexOf(CommandConstants.ETX);
                    logger.Info("Index of STX char " + statusHeaderIndex);
                    logger.Info("Index of ETX char " + statusTrailerIndex);
                    // Returning here still runs the finally block, so a reply of 32 or more
                    // characters without STX or ETX also completes the wait, keeping the previous
                    // moduleStatus and rfidProps.
                    if (statusHeaderIndex < 0 || statusTrailerIndex < 0)
                    {
                        return;
                    }
                    modulestatus = rxString.Substring(statusHeaderIndex + 1, statusTrailerIndex - (statusHeaderIndex + 1));

                }
                logger.Info("Module status code : " + modulestatus);
                this.moduleStatus = modulestatus;

                // Fields are cut in a fixed order of 14, 18, 6, 5, 5 and 3 characters, 51 in all,
                // and each check is independent. With 30 characters, the firmware takes 14, the
                // serial number is skipped because only 16 remain, and the FPGA, DSP and output
                // power fields take the next 6, 5 and 5.
                if (modulestatus.Length >= 14)
                {
                    rfidProps.firmwareVersion = modulestatus.Substring(0, 14);
                    modulestatus = modulestatus.Substring(14);
                }

                if (modulestatus.Length >= 18)
                {
                    rfidProps.swSerialNo = modulestatus.Substring(0, 18);
                    modulestatus = modulestatus.Substring(18);
                }

                if (modulestatus.Length >= 6)
                {
                    rfidProps.fpgaVersion = modulestatus.Substring(0, 6);
                    modulestatus = modulestatus.Substring(6);
                }

                if (modulestatus.Length >= 5)
                {
                    rfidProps.dspVersion = modulestatus.Substring(0, 5);
                    modulestatus = modulestatus.Substring(5);
                }

                if (modulestatus.Length >= 5)
                {
                    rfidProps.outputPower = modulestatus.Substring(0, 5);
                    modulestatus = modulestatus.Substring(5);
                }

                if (modulestatus.Length >= 3)
                {
                    rfidProps.internalRetry = modulestatus.Substring(0, 3);
                    modulestatus = modulestatus.Substring(3);
                }

            }
            finally
            {
                // Always clears the buffer and signals, whatever was parsed.
                rxString = "";
                this.callCompleteEvent.Set();
            }
        }

        /// <summary>
        /// process status code reported by printer
        /// </summary>
        private void ProcessGetStatusResponse()
        {
            if (logger.CurrentLevel >= EventLevel.Info)
                logger.Info("Processing get status message");

            char statusCode = (char)0x00;

            // Until 32 characters have arrived, the method returns without clearing, so later
            // packets are appended and parsed again.
            if (rxString.Length >= 32)
            {
                // string append STX
                logger.Info("Index of STX char " + rxString.IndexOf(CommandConstants.STX));
                // The status character is the one three positions after the first STX.
                statusCode = rxString[rxString.IndexOf(CommandConstants.STX) + 3];
            }
            else
            {
                return;
            }

            logger.Info("Status code : ", statusCode);

            // DecodeStatus turns the character into text; for example 'G' gives "47-Printing, no
            // error".
            printerStatus = DecodeStatus(statusCode);

            logger.Info("Printer status : " + printerStatus);
            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process firmware upgrade printer response
        /// </summary>
        private void ProcessUpgradeFirmwareResponse()
        {
            logger.Info("Processing upgrade firware message");
            // In the EOT phase a complete STX/ETX frame is required, and its body is only logged.
            if (this.currentPrinterCommand == ProviderCommand.UpgradeFirwareVersion_SendEOT)
            {
                int startI = rxString.LastIndexOf(CommandConstants.STX);
                int endI = rxString.IndexOf(CommandConstants.ETX);
                if (startI < 0)
                {
                    return;
                }
                else if (endI < 0)
                {
                    return;
                }
                else if (endI <= startI)
                {
                    rxString = "";
                    return;
                }
                String outStr = rxString.Substring(startI + 1, endI - (startI + 1));
                logger.Info("EOT command response : {0}", outStr);
            }
            else if (this.currentPrinterCommand == ProviderCommand.UpgradeFirwareVersion_SendFirmwareContent)
            {
                // In the content phase, any packet without a NAK completes the wait; an ACK is
                // only logged.
                logger.Info("Firware content command response : {0}", rxString);

                if (rxString.IndexOf(CommandConstants.ACK) >= 0)
                {
                    logger.Info("Download successful");
                }

                // A NAK returns without clearing or signalling, so the caller's 8-second wait runs
                // out.
                if (rxString.IndexOf(CommandConstants.NAK) >= 0)
                {
                    logger.Info("Download unsuccessful");
                    return;
                }
            }
            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process reboot printer printers response
        /// </summary>
        private void ProcessRebootResponse()
        {
            logger.Info("Processing reboot printer message");
            // Same frame rules as the firmware parser; the body is only logged.
            int startI = rxString.LastIndexOf(CommandConstants.STX);
            int endI = rxString.IndexOf(CommandConstants.ETX);
            if (startI < 0)
            {
                return;
            }
            else if (endI < 0)
            {
                return;
            }
            else if (endI <= startI)
            {
                rxString = "";
                return;
            }
            String outStr = rxString.Substring(startI + 1, endI - (startI + 1));
            logger.Info("Reboot command response : {0}", outStr);
            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process get current print template name response msg from printer
        /// </summary>
        private void ProcessGetCurrentPrintTemplateNameResponse()
        {
            logger.Info("ProcessGetCurrentPrintTemplateNameResponse called");

            if (logger.CurrentLevel >= EventLevel.Info)
                logger.Info("Processing get current print template name message");

            //NAK received
            if (rxString.IndexOf(CommandConstants.NAK) >= 0)
            {
                // A NAK completes the wait at once with nothing parsed.
                logger.Info("NAK received for GetCurrentPrintTemplateName command");
                rxString = "";
                this.callCompleteEvent.Set();
                return;
            }

            int startI = rxString.LastIndexOf(CommandConstants.STX);
            int endI = rxString.IndexOf(CommandConstants.ETX);
            if (startI < 0)
            {
                return;
            }
            else if (endI < 0)
            {
                return;
            }
            else if (endI <= startI)
            {
                rxString = "";
                return;
            }

            // The frame body is cleaned and logged, and no field receives it.
            String outStr = rxString.Substring(startI + 1, endI - (startI + 1));
            logger.Info("response : {0}", outStr);
            outStr = outStr.Replace(CommandConstants.STX, '\0');
            outStr = outStr.Replace(CommandConstants.ETX, '\0');
            outStr = outStr.Trim().Replace('\0', ' ');

            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process set current print template name response msg from printer
        /// </summary>
        private void ProcessSetCurrentPrintTemplateNameResponse()
        {
            if (logger.CurrentLevel >= EventLevel.Info)
                logger.Info("Processing set current print template name message");

            string outStr = rxString;
            logger.Info("response : {0}", outStr);

            // A NAK returns without clearing or signalling, so a waiting caller times out. Any
            // other packet completes the wait.
            if (outStr.IndexOf(CommandConstants.NAK) >= 0)
            {
                logger.Info("NAK received for SetCurrentPrintTemplateName command");
                return;
            }
            // not receiving NAK is equivalent to receiving ACK
            if (outStr.IndexOf(CommandConstants.ACK) < 0)
            {
                logger.Info("ACK received for SetCurrentPrintTemplateName command");
            }

            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process get all print template names response msg from printer
        /// </summary>
        private void ProcessGetAllPrintTemplateNamesResponse()
        {
            if (logger.CurrentLevel >= EventLevel.Info)
            {
                logger.Info("Processing get all print template names message");
                logger.Info("rxString : " + rxString);
            }

            //NAK received
            if (rxString.IndexOf(CommandConstants.NAK) >= 0)
            {
                // A NAK clears and signals with no names added, so the caller returns an empty
                // list as success. ackStatus is set to ETX here.
                logger.Info("NAK received for GetAllPrintTemplateNames command");
                rxString = "";
                this.ackStatus = CommandConstants.ETX;
                this.callCompleteEvent.Set();
                return;
            }

            //return when front part is received
            if (rxString.IndexOf(CommandConstants.ETX) < 0)
            {
                // The method waits for an ETX before looking for the frame, so a long list split
                // across packets is parsed only once it is complete.
                return;
            }

            int startI = rxString.LastIndexOf(CommandConstants.STX);
            int endI = rxString.IndexOf(CommandConstants.ETX);
            if (startI < 0)
            {
                return;
            }
            else if (endI < 0)
            {
                return;
            }
            else if (endI <= startI)
            {
                // Everything before the last STX is dropped and the method runs once more. The
                // trimmed text begins with that STX, so the next pass either parses the frame or
                // waits for its ETX.
                logger.Info("trailer char appear before header, characters before header will be discarded");
                logger.Info("original rxString : " + rxString);
                rxString = rxString.Substring(startI);
                logger.Info("discarded rxString : " + rxString);
                this.ProcessGetAllPrintTemplateNamesResponse();
                return;
            }

            String outStr = rxString.Substring(startI + 1, endI - (startI + 1));
            logger.Info("response : {0}", outStr);
            outStr = outStr.Replace(CommandConstants.STX, '\0');
            outStr = outStr.Replace(CommandConstants.ETX, '\0');
            outStr = outStr.Trim().Replace('\0', ' ');
            // The echoed "[/G,1]" is removed and the rest split on commas. For example,
            // "[/G,1]LABEL1,LABEL2," adds "LABEL1" and "LABEL2" and skips the empty last part.
            outStr = outStr.Replace("[/G,1]", "");
            String[] templateNameList = outStr.Split(",".ToCharArray());
            for (int i = 0; i < templateNameList.Length; i++)
            {
                if (templateNameList[i] != "")
                {
                    // \x1 and \x8 are removed and spaces trimmed, the same cleaning
                    // SendGetPrintTemplateCommand applies to the name it requests.
                    this.printTemplateNames.Add(templateNameList[i].Replace("\x1","").Replace('\x8'.ToString(),"").Trim());
                }
            }

            logger.Info("Template available : " + this.printTemplateNames.Count.ToString());

            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process get print template response msg from printer
        /// </summary>
        private void ProcessGetPrintTemplateResponse()
        {
            if (logger.CurrentLevel >= EventLevel.Info)
            {
                logger.Info("Processing get print template message");
                logger.Info("Response string : " + rxString);
            }

            //NAK received
            if (rxString.IndexOf(CommandConstants.NAK) >= 0)
            {
                // A NAK records NAK in ackStatus, which SendGetPrintTemplateCommand turns into an
                // empty template.
                logger.Info("NAK received for GetPrintTemplate command");
                rxString = "";
                this.ackStatus = CommandConstants.NAK;
                this.callCompleteEvent.Set();
                return;
            }

            //return when front part is received
            if (rxString.IndexOf(CommandConstants.ETX) < 0)
            {
                logger.Info("No ETX received");
                return;
            }

            logger.Info("ETX received");

            int startI = rxString.LastIndexOf(CommandConstants.STX);
            int endI = rxString.IndexOf(CommandConstants.ETX);
            if (startI < 0)
            {
                return;
            }
            else if (endI < 0)
            {
                return;
            }
            else if (endI <= startI)
            {
                // Same recovery as in the name-list parser: text before the last STX is dropped
                // and the method reparses.
                logger.Info("trailer char appear before header, characters before header will be discarded");
                logger.Info("original rxString : " + rxString);
                rxString = rxString.Substring(startI);
                logger.Info("discarded rxString : " + rxString);
                this.ProcessGetPrintTemplateResponse();
                return;
            }

            String outStr = rxString.Substring(startI + 1, endI - (startI + 1));
            logger.Info("response : {0}", outStr);
            outStr = outStr.Replace(CommandConstants.STX, '\0');
            outStr = outStr.Replace(CommandConstants.ETX, '\0');
            outStr = outStr.Trim().Replace('\0', ' ');
            // The echoed "[/G,4]" is removed, leaving only the template commands.
            this.printTemplate = outStr.Replace("[/G,4]", "");
            logger.Info("Print template string : " + this.printTemplate);

            StringBuilder doubledEscZ = new StringBuilder();
            doubledEscZ.Append(CommandConstants.ESC);
            doubledEscZ.Append(CommandConstants.ESC);
            doubledEscZ.Append("Z");
            StringBuilder escZ = new StringBuilder();
            escZ.Append(CommandConstants.ESC);
            escZ.Append("Z");
            // A doubled ESC before Z collapses, so "<ESC><ESC>Z" becomes "<ESC>Z" and the template
            // ends with a single terminator.
            this.printTemplate = this.printTemplate.Replace(doubledEscZ.ToString(), escZ.ToString());

            logger.Info("Print template string : " + this.printTemplate);

            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process get all print templates response msg from printer
        /// </summary>
        private void ProcessGetAllPrintTemplatesResponse()
        {
            if (logger.CurrentLevel >= EventLevel.Info)
                logger.Info("Processing get print all templates message");

            //NAK received
            if (rxString.IndexOf(CommandConstants.NAK) >= 0)
            {
                // A NAK signals with no templates added and sets ackStatus to ETX.
                logger.Info("NAK received for GetPrintTemplate command");
                rxString = "";
                this.ackStatus = CommandConstants.ETX;
                this.callCompleteEvent.Set();
                return;
            }

            //return when front part is received
            if (rxString.IndexOf(CommandConstants.ETX) < 0)
            {
                return;
            }

            int startI = rxString.LastIndexOf(CommandConstants.STX);
            int endI = rxString.IndexOf(CommandConstants.ETX);
            if (startI < 0)
            {
                return;
            }
            else if (endI < 0)
            {
                return;
            }
            else if (endI <= startI)
            {
                logger.Info("trailer char appear before header, characters before header will be discarded");
                logger.Info("original rxString : " + rxString);
                rxString = rxString.Substring(startI);
                logger.Info("discarded rxString : " + rxString);
                this.ProcessGetAllPrintTemplatesResponse();
                return;
            }

            String outStr = rxString.Substring(startI + 1, endI - (startI + 1));
            logger.Info("response : {0}", outStr);
            outStr = outStr.Replace(CommandConstants.STX, '\0');
            outStr = outStr.Replace(CommandConstants.ETX, '\0');
            outStr = outStr.Trim().Replace('\0', ' ');
            // The body holds several templates back to back, each running from ESC A to ESC Z.
            // They are cut at each ESC Z, and the 2 characters of ESC Z are kept in each piece. If
            // no ESC Z follows the next ESC A, the rest is dropped.
            String tmpPrintTemplateStr = outStr.Replace("[/G,2]", "");
            String singlePrintTemplateStr = "";
            int endOfLabelIndex = 0;
            int startOfLabelIndex = 0;
            while (tmpPrintTemplateStr.Length > 0)
            {
                // For "<ESC>A..1<ESC>Z<ESC>A..2<ESC>Z", the first pass keeps "<ESC>A..1<ESC>Z",
                // the second keeps "<ESC>A..2<ESC>Z", and the loop ends on empty text. Pieces are
                // cut from position 0, so any text before the first ESC A stays in the first
                // piece.
                startOfLabelIndex = tmpPrintTemplateStr.IndexOf((CommandConstants.ESC.ToString() + "A"));
                endOfLabelIndex = tmpPrintTemplateStr.IndexOf(CommandConstants.ESC.ToString() + "Z");
                logger.Info("Remaining print templates string : " + tmpPrintTemplateStr);
                // When no ESC A remains, startOfLabelIndex is -1, so any remaining ESC Z still
                // cuts a piece.
                if (endOfLabelIndex > startOfLabelIndex)
                {
                    singlePrintTemplateStr = tmpPrintTemplateStr.Substring(0, endOfLabelIndex + 2);

                    StringBuilder doubledEscZ = new StringBuilder();
                    doubledEscZ.Append(CommandConstants.ESC);
                    doubledEscZ.Append(CommandConstants.ESC);
                    doubledEscZ.Append("Z");
                    StringBuilder escZ = new StringBuilder();
                    escZ.Append(CommandConstants.ESC);
                    escZ.Append("Z");
                    singlePrintTemplateStr = singlePrintTemplateStr.Replace(doubledEscZ.ToString(), escZ.ToString());

                    this.printTemplates.Add(Encoding.ASCII.GetBytes(singlePrintTemplateStr));
                    if (tmpPrintTemplateStr.Length > singlePrintTemplateStr.Length)
                    {
                        tmpPrintTemplateStr = tmpPrintTemplateStr.Substring(endOfLabelIndex + 2);
                    }
                    else
                    {
                        tmpPrintTemplateStr = "";
                    }
                    logger.Info("Print template string : " + singlePrintTemplateStr);
                }
                else
                {
                    tmpPrintTemplateStr = "";
                }
            }

            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process remove print templates response msg from printer
        /// </summary>
        private void ProcessRemovePrintTemplateResponse()
        {
            if (logger.CurrentLevel >= EventLevel.Info)
                logger.Info("Processing remove print template message");

            //NAK received
            if (rxString.IndexOf(CommandConstants.NAK) >= 0)
            {
                // Records NAK for SendRemovePrintTemplateCommand to report as an error.
                this.ackStatus = CommandConstants.NAK;
                logger.Info("NAK received for RemovePrintTemplate command");
                rxString = "";
                this.callCompleteEvent.Set();
                return;
            }

            if (rxString.IndexOf(CommandConstants.ACK) >= 0)
            {
                // Records ACK; the caller treats this as success.
                this.ackStatus = CommandConstants.ACK;
                logger.Info("ACK received for RemovePrintTemplate command");
                rxString = "";
                this.callCompleteEvent.Set();
                return;
            }

            // Any other packet also completes the wait, leaving ackStatus as the '\0' set before
            // sending.
            rxString = "";
            this.callCompleteEvent.Set();
        }
        
        /// <summary>
        /// decodes statuc code retrieved
        /// </summary>
        /// <param name="statusCode"></param>
        /// <returns></returns>
        private String DecodeStatus(char statusCode)
        {
            StringBuilder builder = new StringBuilder();

            // The first two digits are showing the ASCII value of the "statusCode" sent to be decoded, use C# 
            // code to output the 2 hex digits.

            byte raw = (byte)statusCode;
            // The two hex digits come from the character's low byte, high nibble first: '0' gives
            // "30-No error" and 'c' gives "63-Paper end". Characters with no case get their digits
            // followed by "-Unknown error".
            builder.AppendFormat("{0:x}", (raw >> 4));
            builder.AppendFormat("{0:x}", (raw & 0x0f));
            builder.Append("-");

            // Matching is case-sensitive: 'b' through 'k' are error states, while the capital
            // letters are working states.
            switch (statusCode)
            {
                case '0': builder.Append("No error"); break;
                case '1': builder.Append("Ribbon near end"); break;
                case '2': builder.Append("Buffer near full"); break;
                case '3': builder.Append("Ribbon near end & buffer near full"); break;
                case '4': builder.Append("Print stop (no error)"); break;
                case 'A': builder.Append("Wait to receive data, no error"); break;
                case 'B': builder.Append("Wait to receive data, ribbon near end"); break;
                case 'C': builder.Append("Wait to receive data, buffer near full"); break;
                case 'D': builder.Append("Wait to receive data, ribbon near end & buffer near full"); break;
                case 'E': builder.Append("Wait to receive data, print stop (no error)"); break;
                case 'G': builder.Append("Printing, no error"); break;
                case 'H': builder.Append("Printing, ribbon near end"); break;
                case 'I': builder.Append("Printing, buffer near full"); break;
                case 'J': builder.Append("Printing, ribbon near end & buffer near full"); break;
                case 'K': builder.Append("Printing, print stop (no error)"); break;
                case 'M': builder.Append("Standby, no error"); break;
                case 'N': builder.Append("Standby, ribbon near end"); break;
                case 'O': builder.Append("Standby, buffer near full"); break;
                case 'P': builder.Append("Standby, ribbon near end & buffer near full"); break;
                case 'S': builder.Append("Analysis, no error"); break;
                case 'T': builder.Append("Analysis, ribbon near end"); break;
                case 'U': builder.Append("Analysis, buffer near full"); break;
                case 'V': builder.Append("Analysis, ribbon near end & buffer near full"); break;
                case 'W': builder.Append("Analysis, print stop (no error)"); break;
                case 'b': builder.Append("Head open"); break;
                case 'c': builder.Append("Paper end"); break;
                case 'd': builder.Append("Ribbon end"); break;
                case 'e': builder.Append("Media error"); break;
                case 'f': builder.Append("Sensor error"); break;
                case 'g': builder.Append("Head error"); break;
                case 'i': builder.Append("Card error"); break;
                case 'j': builder.Append("Cutter error"); break;
                case 'k': builder.Append("Other error"); break;
                default: builder.Append("Unknown error"); break;
            }
            return builder.ToString();
        }

        /// <summary>
        /// process the response string from printer 
        /// </summary>
        private void ProcessGetSupportedAirProtocolResponse()
        {
            logger.Info("Processing get supported air protocol message");

            //NAK received
            if (rxString.IndexOf(CommandConstants.NAK) >= 0)
            {
                // A NAK leaves airProtocolSupported as the empty array set before the query, and
                // signals.
                logger.Info("NAK received for ProcessGetSupportedAirProtocolResponse command");
                rxString = "";
                this.callCompleteEvent.Set();
                return;
            }

            int startI = rxString.LastIndexOf(CommandConstants.STX);
            int endI = rxString.IndexOf(CommandConstants.ETX);
            if (startI < 0)
            {
                return;
            }
            else if (endI < 0)
            {
                return;
            }
            else if (endI <= startI)
            {
                rxString = "";
                return;
            }

            String outStr = rxString.Substring(startI + 1, endI - (startI + 1));
            logger.Info("response : {0}", outStr);
            outStr = outStr.Replace(CommandConstants.STX, '\0');
            outStr = outStr.Replace(CommandConstants.ETX, '\0');
            outStr = outStr.Trim().Replace('\0', ' ');
            // The echoed "[/A,0]" is removed and the rest split on commas; for example "[/A,0]X,Y"
            // gives {"X","Y"}, and an empty body gives one empty string.
            outStr = outStr.Replace("[/A,0]", "");

            properties.airProtocolSupported = outStr.Split(",".ToCharArray());
            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process the response string from printer 
        /// </summary>
        private void ProcessGetCurrentAirProtocolResponse()
        {
            logger.Info("Processing get current air protocol message");
            
            //NAK received
            if (rxString.IndexOf(CommandConstants.NAK) >= 0)
            {
                logger.Info("NAK received for ProcessGetCurrentAirProtocolResponse command");
                rxString = "";
                this.callCompleteEvent.Set();
                return;
            }

            int startI = rxString.LastIndexOf(CommandConstants.STX);
            int endI = rxString.IndexOf(CommandConstants.ETX);
            if (startI < 0)
            {
                return;
            }
            else if (endI < 0)
            {
                return;
            }
            else if (endI <= startI)
            {
                rxString = "";
                return;
            }

            String outStr = rxString.Substring(startI + 1, endI - (startI + 1));
            logger.Info("response : {0}", outStr);
            outStr = outStr.Replace(CommandConstants.STX, '\0');
            outStr = outStr.Replace(CommandConstants.ETX, '\0');
            outStr = outStr.Trim().Replace('\0', ' ');
            // Same parsing with the "[/A,1]" echo removed; the result replaces airProtocolInUse.
            outStr = outStr.Replace("[/A,1]", "");

            properties.airProtocolInUse = outStr.Split(",".ToCharArray());
            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// process the response string from printer 
        /// </summary>
        private void ProcessSetCurrentAirProtocolResponse()
        {
            logger.Info("Processing set current air protocol message");
         
           //NAK received
            if (rxString.IndexOf(CommandConstants.NAK) >= 0)
            {
                // Records NAK so SendSetCurrentAirProtocolCommand returns its error message.
                this.ackStatus = CommandConstants.NAK;
                logger.Info("NAK received for SetCurrentAirProtocol command");
                rxString = "";
                this.callCompleteEvent.Set();
                return;
            }
            
            //ACK received
            if (rxString.IndexOf(CommandConstants.ACK) >= 0)
            {
                this.ackStatus = CommandConstants.ACK;
                logger.Info("ACK received for SetCurrentAirProtocol command");
                rxString = "";
                this.callCompleteEvent.Set();
                return;
            }
            
            rxString = "";
            this.callCompleteEvent.Set();
        }

        /// <summary>
        /// get default profile
        /// </summary>
        /// <returns></returns>
        internal PropertyProfile GetDefaultPropertyProfile()
        {
            // The default profile lists only vendor and request timeout, both taken from the
            // cached properties.
            PropertyProfile propertyProfile = new PropertyProfile("default");
            propertyProfile.Add(new PropertyKey("General", "Vendor"), properties.vendor);
            propertyProfile.Add(new PropertyKey("Command", "Request Timeout"), properties.requestTimeout);            

            return propertyProfile;
        }

        /// <summary>
        /// return printer capabilities
        /// </summary>
        /// <returns></returns>
        internal List<DeviceCapability> GetDeviceCapabilities()
        {
            // The list is fixed; it does not depend on the printer's replies.
            List<DeviceCapability> capabilities = new List<DeviceCapability>();

            capabilities.Add(DeviceCapability.ApplyPropertyProfile);
            capabilities.Add(DeviceCapability.AutoDiscovery);
            capabilities.Add(DeviceCapability.AddPrintTemplate);
            capabilities.Add(DeviceCapability.GetCurrentPrintTemplateName);
            capabilities.Add(DeviceCapability.SetCurrentPrintTemplateName);
            capabilities.Add(DeviceCapability.GetAllPrintTemplateNames);
            capabilities.Add(DeviceCapability.GetPrintTemplate);
            capabilities.Add(DeviceCapability.GetAllPrintTemplates);
            capabilities.Add(DeviceCapability.GetStandardizedPrintTemplate);
            capabilities.Add(DeviceCapability.RemovePrintTemplate);
            capabilities.Add(DeviceCapability.AddPrintTemplate);
            capabilities.Add(DeviceCapability.GetProperty);
            capabilities.Add(DeviceCapability.GetTagData);
            capabilities.Add(DeviceCapability.PrintTag);
            capabilities.Add(DeviceCapability.SetCurrentPrintTemplateName);
            capabilities.Add(DeviceCapability.SetProperty);
            capabilities.Add(DeviceCapability.TagPrintedNotificationEvent);
            capabilities.Add(DeviceCapability.VendorDefinedCommands);
            capabilities.Add(DeviceCapability.WriteTagData);
            capabilities.Add(DeviceCapability.FirmwareUpgrade);
            capabilities.Add(DeviceCapability.FirmwareUpgradeProgress);
            capabilities.Add(DeviceCapability.FirmwareCompatibilityCheck);

            return capabilities;
        }

        /// <summary>
        /// get format number of printer template
        /// </summary>
        /// <param name="templateName"></param>
        /// <returns></returns>
        private int GetTemplateFormatNo(String templateName)
        {
            // Returns 0 when the template cannot be read, when the read times out or when it has
            // no ESC YS,; a 0 stored as currentTemplateNo blocks printing.
            logger.Info("GetTemplateFormatNo called for template name : " + templateName);
            String printTemplateStr = "";
            GetPrintTemplateCommand printTemplateCmd = new GetPrintTemplateCommand(templateName);
            this.SendGetPrintTemplateCommand(printTemplateCmd);
            if (printTemplateCmd.Response != null)
            {
                printTemplateStr = Encoding.ASCII.GetString(printTemplateCmd.Response.GetTemplate());
            }

            int formatNo = 0;
            String formatNoStr = "";
            int formatNoHeader = printTemplateStr.IndexOf(CommandConstants.ESC + "YS,");
            logger.Info("formatNoHeader : " + formatNoHeader.ToString());
            if (formatNoHeader < 0)
            {
                return 0;
            }

            // For example, "<ESC>YS,007<ESC>" gives 7. Substring throws when no ESC follows the
            // header.
            formatNoStr = printTemplateStr.Substring(formatNoHeader, printTemplateStr.IndexOf(CommandConstants.ESC, formatNoHeader + 1) - formatNoHeader);
            logger.Info("Format no string : " + formatNoStr);
            formatNoStr = formatNoStr.Replace(CommandConstants.ESC + "YS,", "");
            logger.Info("Format no string : " + formatNoStr);
            
            formatNo = int.Parse(formatNoStr);

            return formatNo;
        }
        
        /// <summary>
        /// check for existent of printer template name
        /// </summary>
        /// <param name="templateName"></param>
        /// <returns></returns>
        private bool PrintTemplateNameExist(String templateName)
        {
            // Each call lists all names from the printer, waiting up to 30 s; a timeout gives
            // false.
            logger.Info("PrintTemplateNameExist called : '" + templateName + "'");

            GetAllPrintTemplateNamesCommand allTemplateNamesCmd = new GetAllPrintTemplateNamesCommand();
            this.SendGetAllPrintTemplateNamesCommand(allTemplateNamesCmd);

            if (allTemplateNamesCmd.Response != null)
            {
                logger.Info("Response from SendGetAllPrintTemplateNamesCommand is null");
                foreach (String templateNameStr in allTemplateNamesCmd.Response.TemplateNames)
                {
                    logger.Info("Template available : '" + templateNameStr + "'");
                }
                // Collection.Contains uses string equality, so the match is exact and
                // case-sensitive.
                if (allTemplateNamesCmd.Response.TemplateNames.Contains(templateName))
                {
                    return true;
                }
            }
            else
            {
                logger.Info("Response from SendGetAllPrintTemplateNamesCommand is null");
            }
            return false;
        }

        /// <summary>
        /// count printer templates
        /// </summary>
        /// <returns></returns>
        private int PrintTemplateCount()
        {
            // A timeout gives 0, the same as a printer with no templates.
            GetAllPrintTemplateNamesCommand allTemplateNamesCmd = new GetAllPrintTemplateNamesCommand();
            this.SendGetAllPrintTemplateNamesCommand(allTemplateNamesCmd);

            if (allTemplateNamesCmd.Response != null)
            {
                return allTemplateNamesCmd.Response.TemplateNames.Count;
            }
            return 0;
        }

        /// <summary>
        /// find a format number not used by any printer template
        /// </summary>
        /// <param name="formatNo"></param>
        /// <returns></returns>
        private int GetAvailableTemplateFormatNo(int formatNo)
        {
            // Every stored template is read from the printer to search for used format numbers.
            GetAllPrintTemplatesCommand allTemplateCmd = new GetAllPrintTemplatesCommand();
            this.SendGetAllPrintTemplatesCommand(allTemplateCmd);
            Collection<String> allTemplateStr = null;
            int i;
            if (allTemplateCmd.Response != null)
            {
                allTemplateStr = new Collection<String>();
                for (i = 0; i < allTemplateCmd.Response.Templates.Count; i++)
                {
                    allTemplateStr.Add(Encoding.ASCII.GetString(allTemplateCmd.Response.Templates[i] as byte[]));
                }
            }
            // If no templates could be read, the requested number is taken as free.
            if (allTemplateStr == null || allTemplateStr.Count == 0)
            {
                return formatNo;
            }

            bool formatNoNotFound = false;
            while (!formatNoNotFound)
            {
                for (int templateIndex = 0; templateIndex < allTemplateStr.Count; templateIndex++)
                {
                    // A number counts as used when any template contains ESC YS, followed by it,
                    // either plain or as three digits with leading zeros. This is a substring
                    // test, so "<ESC>YS,51" also marks 5 as used.
                    if (allTemplateStr[templateIndex].Contains(CommandConstants.ESC + "YS," + formatNo.ToString()) || allTemplateStr[templateIndex].Contains(CommandConstants.ESC + "YS," + formatNo.ToString("000")))
                    {
                        break;
                    }
                    else if (templateIndex == allTemplateStr.Count -1)
                    {
                        formatNoNotFound = true;
                    }
                    if (formatNoNotFound)
                    {
                        break;
                    }
                }
                if (!formatNoNotFound)
                {
                    // For example, with a request for 5, where one template holds "<ESC>YS,005"
                    // and none holds 6, the first pass finds 5 used and the second returns 6.
                    formatNo++;
                }
            }
            return formatNo;
        }

        /// <summary>
        /// returns current profile
        /// </summary>
        /// <returns></returns>
        internal PropertyProfile GetCurrentPropertyProfile()
        {
            logger.Info("GetCurrentPropertyProfile called");
            PropertyProfile propertyProfile = new PropertyProfile("current");
            // Values are added one by one. The first exception ends the filling and is logged, and
            // the partial profile is returned, so a non-numeric commandPort loses that key and
            // Description.
            try
            {
                propertyProfile.Add(new PropertyKey("General", "Vendor"), properties.vendor);
                logger.Info("Vendor : " + properties.vendor.ToString());
                propertyProfile.Add(new PropertyKey("General", "Name"), this.properties.name);
                logger.Info("Name : " + properties.name.ToString());
                propertyProfile.Add(new PropertyKey("General", "Firmware version"), this.properties.firmware);
                logger.Info("Firmware version : " + properties.firmware.ToString());
                propertyProfile.Add(new PropertyKey("General", "Location"), this.properties.location);
                logger.Info("Firmware version : " + properties.location.ToString());
                propertyProfile.Add(new PropertyKey("RF", "Air Protocols Supported"), properties.airProtocolSupported);
                logger.Info("Air Protocols Supported : " + properties.airProtocolSupported);
                propertyProfile.Add(new PropertyKey("RF", "Air Protocols In Use"), properties.airProtocolInUse);
                logger.Info("Air Protocols In Use : " + properties.airProtocolInUse);
                propertyProfile.Add(new PropertyKey("Command", "Request Timeout"), properties.requestTimeout);
                logger.Info("Request Timeout : " + properties.requestTimeout.ToString());
                propertyProfile.Add(new PropertyKey("Network", "IP Address"), properties.ipAddress);
                logger.Info("IP Address : " + properties.ipAddress.ToString());
                propertyProfile.Add(new PropertyKey("Network", "Supported Transport Types"), properties.supportedConnType);
                logger.Info("Supported Transport Types : " + properties.supportedConnType.ToString());
                propertyProfile.Add(new PropertyKey("Network", "Command Port"), int.Parse(properties.commandPort));
                logger.Info("Command Port : " + properties.commandPort.ToString());
                propertyProfile.Add(new PropertyKey("General", "Description"), properties.description);
                logger.Info("General : " + properties.description);
            }
            catch (Exception e)
            {
                logger.Error("Error in getting current property profile {0}", e);
            }

            return propertyProfile;
        }

        /// <summary>
        /// sets given property
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        private string SetProperty(String name, String value)
        {
            logger.Info("SetProperty called");
            logger.Info("Name : " + name + " Value : " + value);

            string result = "";
            // Names are compared case-insensitively. Any other name is ignored and returns "",
            // which callers treat as success.
            if (name.ToUpper() == ("Request Timeout").ToUpper())
            {
                // One value sets both the wait used by most replies and the reported property.
                // int.Parse throws FormatException for text such as "8s"; the list, remove and
                // fixed 8000 ms waits are unaffected.
                this.dataWaitTime = int.Parse(value);
                properties.requestTimeout = int.Parse(value);
            }
            else if (name.ToUpper() == ("Air Protocols In Use").ToUpper())
            {
                // The printer is changed first, and the cached value is updated only when the set
                // command returns "".
                result = SendSetCurrentAirProtocolCommand(value);
                if (result == "")
                {
                    properties.airProtocolInUse = value.Split(",".ToCharArray());
                }
            }
            else if (name.ToUpper() == ("Description").ToUpper())
            {
                // Description, location and name are kept only in memory; nothing is sent to the
                // printer or written to the XML file.
                properties.description = value;
            }
            else if (name.ToUpper() == ("Location").ToUpper())
            {
                properties.location = value;
            }
            else if (name.ToUpper() == ("Name").ToUpper())
            {
                properties.name = value;
            }

            return result;
        }

        /// <summary>
        ///  return true if the cmdStr is a barcode field
        /// </summary>
        /// <param name="fieldCmdString"></param>
        /// <returns></returns>
        private bool IsBarcodeField(String fieldCmdString)
        {
            // Details starting with ESC B, ESC D or ESC VC mark a barcode field.
            if (fieldCmdString.StartsWith(CommandConstants.ESC.ToString() + "B") || fieldCmdString.StartsWith(CommandConstants.ESC.ToString() + "D") || fieldCmdString.StartsWith(CommandConstants.ESC.ToString() + "VC"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// return true if the cmdStr is a rfid field
        /// </summary>
        /// <param name="fieldCmdString"></param>
        /// <returns></returns>
        private bool IsRFIDField(String fieldCmdString)
        {
            // Only ESC IP0 marks an RFID field.
            if (fieldCmdString.StartsWith(CommandConstants.ESC.ToString() + "IP0"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// get Barcodde type string from barcode field command string
        /// </summary>
        /// <param name="cmdStr"></param>
        /// <returns></returns>
        private String getBarcodeType(String cmdStr)
        {
            // The first matching prefix wins, and none of the earlier two-character prefixes
            // matches the ESC BD or ESC BT forms checked later. Anything unlisted returns "".
            if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "B0"))
            {
                return "NW-7（Codabar) (Ratio 1:3)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "B1"))
            {
                return "CODE39 (Ratio 1:3)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "B2"))
            {
                return "Interleaved 2 of 5 (Ratio 1:3)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "B3"))
            {
                return "JAN/EAN-13 (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "B4"))
            {
                return "JAN/EAN-8 (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "B5"))
            {
                return "Industrial 2 of 5 (Ratio 1:3)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "B6"))
            {
                return "Matrix 2 of 5 (Ratio 1:3)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BA"))
            {
                return "MSI (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BC"))
            {
                return "CODE93 (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BE"))
            {
                return "UPC-E (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BF"))
            {
                return "Bookland (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BG"))
            {
                return "CODE128 (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BH"))
            {
                return "UPC-A (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BI"))
            {
                return "UCC/EAN128 (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BP"))
            {
                return "Postnet (Ration 1:3)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "D0"))
            {
                return "NW-7（Codabar）(Ratio 1:2)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "D1"))
            {
                return "CODE39 (Ratio 1:2)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "D2"))
            {
                return "Interleaved 2 of 5 (Ratio 1:2)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "D3"))
            {
                return "JAN/EAN-13 (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "D4"))
            {
                return "JAN/EAN-8 (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "D5"))
            {
                return "Industrial 2 of 5 (Ratio 1:2)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "D6"))
            {
                return "Matrix 2 of 5 (Ratio 1:2)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "DH"))
            {
                return "UPC-A (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BD0"))
            {
                return "NW-7（Codabar）(Ratio 2:5)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BD1"))
            {
                return "CODE39 (Ratio 2:5)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BD2"))
            {
                return "Interleaved 2 of 5 (Ratio 2:5)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BD3"))
            {
                return "JAN/EAN-13 (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BD4"))
            {
                return "JAN/EAN-8 (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BD5"))
            {
                return "Industrial 2 of 5 (Ratio 2:5)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BD6"))
            {
                return "Matrix 2 of 5 (Ratio 2:5)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BDH"))
            {
                return "UPC-A (Fixed)";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BT0"))
            {
                return "NW-7 CodeBar";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BT1"))
            {
                return "CODE39";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BT2"))
            {
                return "Interleaved 2 of 5";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BT5"))
            {
                return "Industrial 2 of 5";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BT6"))
            {
                return "Matrix 2 of 5" ;
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BQ"))
            {
                return "2D QR Code";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "VC"))
            {
                return "2D Veri Code";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BV"))
            {
                return "2D MAXI Code";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BK"))
            {
                return "2D PDF417 Code";
            }
            else if (cmdStr.StartsWith(CommandConstants.ESC.ToString() + "BX"))
            {
                return "2D Data Matrix Code";
            }

            return "";
        }

        /// <summary>
        /// Writes the given property as XML to "&lt;deviceId&gt;.xml" in the current working
        /// directory, replacing any existing file. With an empty deviceId the path ".xml" has
        /// length 4, and nothing is written.
        /// </summary>
        private void SavePersistantProperty(PersistantPrinterProperty persistantProperty)
        {
            logger.Info("SavePersistantProperty called for device id " + deviceId);
            logger.Info("Persistant current template = " + persistantProperty.currentTemplate);
            String path = "";
            path = deviceId + ".xml";
            logger.Info ("Persistant file : " + path);
            if (path.Length > 4)
            {
                XmlSerializer serializer;
                serializer = new XmlSerializer(typeof(PersistantPrinterProperty));
                TextWriter writer = new StreamWriter(path, false);
                serializer.Serialize(writer, persistantProperty);
                writer.Close();
            }
        }
        /// <summary>
        /// Reads "&lt;deviceId&gt;.xml" back with DTD processing prohibited and no resolver,
        /// trimming trailing NULs and spaces from the template name. A missing file makes
        /// StreamReader throw to the caller, and an empty deviceId returns a new default object.
        /// </summary>
        private PersistantPrinterProperty RetrievePersistantProperty()
        {
            logger.Info("RetrievePersistantProperty called for device id " + deviceId);
            String path = "";
            path = deviceId + ".xml";
            PersistantPrinterProperty persistProperty = new PersistantPrinterProperty();
            if (path.Length > 4)
            {
                XmlSerializer serializer;
                serializer = new XmlSerializer(typeof(PersistantPrinterProperty));
                TextReader reader = new StreamReader(path);
                XmlTextReader xmlreader = new XmlTextReader(reader);
                xmlreader.DtdProcessing = DtdProcessing.Prohibit;
                xmlreader.XmlResolver = null;
                persistProperty = (PersistantPrinterProperty)serializer.Deserialize(xmlreader);
                persistProperty.currentTemplate = persistProperty.currentTemplate.TrimEnd(new char[] { '\0', ' ' });
                reader.Close();
            }
            logger.Info("Persistant current template = " 
                + persistProperty.currentTemplate 
                + " [" 
                + persistProperty.currentTemplateNo.ToString()
                + "]");
            return persistProperty;
        }

        /// <summary>
        /// Writes the given defaults only when the file is absent, so an existing file keeps its
        /// template. Any error is only logged; the read that follows in Open then meets it again if
        /// the file is still missing.
        /// </summary>
        private void DefaultPersistantProperty(PersistantPrinterProperty persistantProperty)
        {
            logger.Info("DefaultPersistantProperty called");
            String path = "";
            try
            {
                path = deviceId + ".xml";
                if (path.Length > 4)
                {
                    if (!File.Exists(path))
                    { 
                        this.SavePersistantProperty(persistantProperty);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message + Environment.NewLine + e.StackTrace);
            }
        }
        /// <summary>
        /// Raises firmware update progress event
        /// </summary>
        /// <param name="totalLen"></param>
        /// <param name="sentLen"></param>
        private void raiseFirmwareUpdateProgressEvent(int totalLen, int sentLen)
        {
            // Progress is a fraction between 0 and 1, not a percentage; 5024 sent of 10000 gives
            // 0.5024.
            float progress = ((float)sentLen) / ((float)totalLen);
            FirmwareUpgradeProgressEvent updateEvent = new FirmwareUpgradeProgressEvent(Microsoft.SensorServices.Rfid.Management.EventLevel.Info, "Updating firmware ...", progress);
            handleAsynchronousFirmwareUpdate(updateEvent);
        }

        /// <summary>
        /// raise event for asynchronous update of firmware
        /// </summary>
        /// <param name="updateProcessEvent"></param>
        private void handleAsynchronousFirmwareUpdate(FirmwareUpgradeProgressEvent updateProcessEvent)
        {
            // The event is wrapped in a Notification and raised through the parent printer. A null
            // event is only logged at Fatal level.
            if (null != updateProcessEvent)
            {
                Notification notification = new Notification(updateProcessEvent);
                // send async with null context
                printer.raiseNotificationEvent(new NotificationEventArgs(notification));
                
            }
            else
            {
                logger.Fatal("NULL FirmwareUpdateProgress event received");
            }
        }

        /// <summary>
        /// raise event for asynchronous notification of printed tag
        /// </summary>
        /// <param name="tagPrintedEvent"></param>
        internal void handleAsynchronousTagPrintedEvent(TagPrintedEvent tagPrintedEvent)
        {
            // Printed-tag events take the same route through the parent printer, and being
            // internal, this method can be called by other classes in the assembly.
            if (null != tagPrintedEvent)
            {
                Notification notification = new Notification(tagPrintedEvent);
                // send async with null context
                printer.raiseNotificationEvent(new NotificationEventArgs(notification));

            }
            else
            {
                logger.Fatal("NULL TagPrintedEvent event received");
            }
        }
        #endregion
    }
}
