using System;

namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
{
    /// <summary>
    /// Bytes received by a transport; only the first count bytes of Data are valid.
    /// </summary>
    public class PacketReceivedEventArgs : EventArgs
    {
        public readonly int count;

        public PacketReceivedEventArgs(byte[] data, int count)
        {
            this.Data = data;
            this.count = count;
        }

        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// A tag reported by a reader layer: its id, type, data and the source that saw it.
    /// </summary>
    public class ReaderLayerResponseEventArgs : EventArgs
    {
        public readonly byte[] id;
        public readonly string type;
        public readonly byte[] data;
        public readonly string source;

        public ReaderLayerResponseEventArgs(byte[] id, string type, byte[] data, string source)
        {
            this.id = id;
            this.type = type;
            this.data = data;
            this.source = source;
        }
    }
}
