/*
 * Event signatures for transport input, single bytes or whole packets, and for responses raised by
 * an IReaderLayer, which is passed as the source.
 */
using System;

namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
{    
    public delegate void PacketReceivedEvent(
            Object source, 
            PacketReceivedEventArgs args);
    
    public delegate void CharReceivedEvent(Object source, Byte val);

    public delegate void ReaderLayerResponseEventHandler(
        IReaderLayer source,
        ReaderLayerResponseEventArgs args);
}
