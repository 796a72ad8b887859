/*
 * Contract for a handler of one command type. The converter creates each one, calls init,
 * registers it by Command, then calls handleCommand on a worker thread.
 */
using System;
using System.IO.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Utilities;


namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
{
    public interface IRSPIFunction
    {
        void init(ILogger logger);

        Type Command { get; }
        /// <summary>
        /// The returned command is added as the response. Throw CommandProcessingException to
        /// report a specific error instead.
        /// </summary>
        Command handleCommand(Command command, IReaderLayer reader, Command2SynchronousCallsConverter callsConverter,
                              ResponseManager responseManager);

        Command createErrorResponse(Command command);
    }
}
