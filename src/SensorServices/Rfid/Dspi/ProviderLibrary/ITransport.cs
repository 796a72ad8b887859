/*
 * A byte-level link, configured by Init and then opened, that sends raw bytes and raises events
 * per received character and per received packet.
 */
using System;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
{
    public interface ITransport
    {
        void Init(TransportSettings settings);
        bool Open();
        void Close();
        void Send(Byte[] byteData);
        void OnTxdone();
        Boolean Online { get; }
        event CharReceivedEvent CharReceivedEvent;
        event PacketReceivedEvent PacketReceivedEvent;
    }
}
