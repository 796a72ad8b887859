/*
 * Sends each provider command to the printer communication layer and returns the outcome as an
 * object array. handleCommand first pings the printer's IP address. If the ping reports
 * unreachable or timed out, it returns [command, ConnectionDown error] without dispatching.
 * Otherwise it compares the command's exact runtime type against a fixed list. Supported types go
 * to the matching Send method on the communication layer, whose array is returned as is, and the
 * rest get a locally built [command, FunctionUnsupported error] pair. The logger must be set
 * through the constructor or init before handleCommand runs.
 */
using System;
using Microsoft.SensorServices.Rfid.Management;
using Microsoft.SensorServices.Rfid.Utilities;
using Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary;
using System.IO.SensorServices.Rfid.Client;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// Base Command for communicating to the printer. This class also contains the data members
    /// and methods required for supporting callback function for error response or normal response
    /// </summary>
    public class BaseCommand
    {
        // basic
        protected internal object[] response =     // response from the printer (first one is command object, second is response object or error)
            new object[2];
        /// <summary>
        /// Set by init and used for all logging in this class.
        /// </summary>
        protected internal ILogger baseLogger;

        public BaseCommand(ILogger logger)
        {
            // Delegates to init so the logger is assigned in one place that can also be called
            // again later.
            this.init(logger);
        }

        /// <summary>
        /// Replaces the logger; later calls to handleCommand use whichever logger was set last.
        /// </summary>
        public void init(ILogger logger)
        {
            baseLogger = logger;
        }
        #region handle command

        /// <summary>
        /// Returns the response array for the command; exceptions from the ping or the
        /// communication layer are logged (stack trace only at Verbose) and rethrown rather than
        /// turned into a CommandError.
        /// </summary>
        public object[] handleCommand(Command command,IReaderLayer reader)
        {
            baseLogger.Info("handleCommand called for command {0}", command);
            try {
                // A fresh array per call keeps an earlier command's result out of this call's
                // connection-down response, since the field is shared across calls.
                response = new object[2];
                // The reader is cast to SatoPrinterCommLayer here and below; any other
                // IReaderLayer makes the cast throw InvalidCastException, which reaches the catch
                // block.
                baseLogger.Info("Check for printer connection status. Online = " + ((SatoPrinterCommLayer)reader).isConnectionAlive());
                // Uses ProviderHelper's ping with its 120 ms timeout; only a
                // DestinationUnreachable or TimedOut status stops dispatch here.
                if (!ProviderHelper.getInstance().canPingIPAddress(((SatoPrinterCommLayer)reader).Properties.ipAddress))
                {
                    response[0] = command;
                    response[1] = new CommandError(ErrorCode.ConnectionDown, "Connection down", ErrorCode.ConnectionDown.Value.ToString());
                    return response;
                }
                //Check the printer connection and then proceed with the normal flow.

                if (command.GetType() == typeof(WriteIdCommand))
                {
                    // Every branch uses GetType() equality rather than 'is', so a subclass of a
                    // listed command type matches none of them and ends in the final else as
                    // unsupported.
                    response = handleFunctionNotSupportedResponse(command);
                }
                else if (command.GetType() == typeof(GetTagDataCommand))
                {
                    // The 'as' cast cannot yield null here because the explicit cast above already
                    // succeeded for this reader.
                    response = (reader as SatoPrinterCommLayer).SendGetTagDataCommand(command);
                }
                else if (command.GetType() == typeof(WriteTagDataCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendWriteTagDataCommand(command);
                }
                else if (command.GetType() == typeof(GetTagsCommand)) {
                    // GetTags, like WriteId, LockTag and Kill, is answered locally with
                    // FunctionUnsupported and never sent to the printer.
                    response = handleFunctionNotSupportedResponse(command);
                }
                else if (command.GetType() == typeof(LockTagCommand))
                {
                    response = handleFunctionNotSupportedResponse(command);
                }
                else if (command.GetType() == typeof(KillCommand))
                {
                    response = handleFunctionNotSupportedResponse(command);
                }
                else if (command.GetType() == typeof(GetPropertyCommand)) {
                    response = (reader as SatoPrinterCommLayer).SendGetPropertyCommand(command);
                }
                else if (command.GetType() == typeof(SetPropertyCommand)) {
                    response = (reader as SatoPrinterCommLayer).SendSetPropertyCommand(command);
                }
                else if (command.GetType() == typeof(ApplyPropertyProfileCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendApplyPropertyProfileCommand(command);
                }
                else if (command.GetType() == typeof(GetCurrentPropertyProfileCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendGetCurrentPropertyProfileCommand(command);
                }
                else if (command.GetType() == typeof(PrintTagCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendPrintTagCommand(command);
                }
                else if (command.GetType() == typeof(VendorDefinedCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendVendorDefinedCommand(command);
                }
                else if (command.GetType() == typeof(UpgradeFirmwareCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendUpgradeFirmwareCommand(command);
                }
                else if (command.GetType() == typeof(GetCurrentPrintTemplateNameCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendGetCurrentPrintTemplateNameCommand(command);
                }
                else if (command.GetType() == typeof(SetCurrentPrintTemplateNameCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendSetCurrentPrintTemplateNameCommand(command);
                }
                else if (command.GetType() == typeof(GetAllPrintTemplateNamesCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendGetAllPrintTemplateNamesCommand(command);
                }
                else if (command.GetType() == typeof(GetPrintTemplateCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendGetPrintTemplateCommand(command);
                }
                else if (command.GetType() == typeof(GetAllPrintTemplatesCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendGetAllPrintTemplatesCommand(command);
                }
                else if (command.GetType() == typeof(RemovePrintTemplateCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendRemovePrintTemplateCommand(command);
                }
                else if (command.GetType() == typeof(AddPrintTemplateCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendAddPrintTemplateCommand(command);
                }
                else if (command.GetType() == typeof(GetStandardizedPrintTemplateCommand))
                {
                    response = (reader as SatoPrinterCommLayer).SendGetStandardisePrintTemplateCommand(command);
                }
                else
                {
                    // Command types not listed above receive the same locally built
                    // FunctionUnsupported response.
                    response = handleFunctionNotSupportedResponse(command);
                }
            }
            catch (Exception e)
            {
                // The stack trace is only logged at Verbose level.
                if (baseLogger != null && baseLogger.CurrentLevel >= EventLevel.Verbose)
                {
                    baseLogger.Info(e.StackTrace);
                }
                throw e;
            }
            return response;
        }

        /// <summary>
        /// Builds its own local array rather than filling the shared field, so the caller's
        /// assignment decides what handleCommand returns.
        /// </summary>
        private object[] handleFunctionNotSupportedResponse(Command command)
        {
            // Logging is wrapped so that a failure while formatting or writing the message does
            // not stop the error response from being built.
            try
            {
                baseLogger.Info(command.GetType().ToString() + " command received {0}", command);
                baseLogger.Info("****** : " + ErrorCode.FunctionUnsupported.Value.ToString());
            }
            catch (Exception exception)
            {
                baseLogger.Info("handleFunctionNotSupportedResponse error: " + exception);
            }
            object[] response = new object[2];
            response[0] = command;
            // The third CommandError argument is the numeric error code rendered as text, in the
            // same form as the ConnectionDown error in handleCommand.
            response[1] = new CommandError(ErrorCode.FunctionUnsupported, "Command not supported", ErrorCode.FunctionUnsupported.Value.ToString());
            return response;
        }
        #endregion
    }
}
