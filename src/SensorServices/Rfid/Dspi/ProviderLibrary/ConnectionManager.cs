using System;
using System.Collections.Generic;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
{
    /// <summary>
    /// Keeps each device proxy with the reader layer that talks to its device. Devices are told
    /// apart by their DeviceInformation through the comparer given at construction.
    /// </summary>
    public class ConnectionManager : IDisposable
    {
        /// <summary>
        /// Thrown wherever a device has no live connection.
        /// </summary>
        public static readonly ConnectionDownException connectionDownException = new ConnectionDownException();

        private readonly Dictionary<DeviceInformation, KeyValuePair<PhysicalDeviceProxy, IReaderLayer>> connections;
        private readonly ILogger logger;

        public ConnectionManager(IEqualityComparer<DeviceInformation> comparer, ILogger logger)
        {
            this.connections = new Dictionary<DeviceInformation, KeyValuePair<PhysicalDeviceProxy, IReaderLayer>>(comparer);
            this.logger = logger;
        }

        /// <summary>
        /// Opens the reader layer and keeps it for the proxy; a layer that fails to open throws and
        /// is not kept.
        /// </summary>
        public void SetupConnection(PhysicalDeviceProxy reader, IReaderLayer readerLayer, TransportSettings settings)
        {
            logger.Info("ConnectionManager.SetupConnection for {0} over {1}", reader.DeviceInformation.DeviceId, settings);
            readerLayer.Open();
            lock (connections)
            {
                connections[reader.DeviceInformation] = new KeyValuePair<PhysicalDeviceProxy, IReaderLayer>(reader, readerLayer);
            }
        }

        public IReaderLayer GetReaderlayer(PhysicalDeviceProxy reader)
        {
            KeyValuePair<PhysicalDeviceProxy, IReaderLayer> connection;
            lock (connections)
            {
                return connections.TryGetValue(reader.DeviceInformation, out connection) ? connection.Value : null;
            }
        }

        public PhysicalDeviceProxy GetReader(IReaderLayer readerLayer)
        {
            lock (connections)
            {
                foreach (KeyValuePair<PhysicalDeviceProxy, IReaderLayer> connection in connections.Values)
                {
                    if (connection.Value == readerLayer)
                    {
                        return connection.Key;
                    }
                }
            }
            return null;
        }

        public bool IsConnectionAlive(PhysicalDeviceProxy reader)
        {
            IReaderLayer readerLayer = GetReaderlayer(reader);
            return readerLayer != null && readerLayer.Online;
        }

        /// <summary>
        /// Forgets the proxy's connection; the caller closes its reader layer.
        /// </summary>
        public void Close(PhysicalDeviceProxy reader)
        {
            lock (connections)
            {
                connections.Remove(reader.DeviceInformation);
            }
        }

        public void Dispose()
        {
            lock (connections)
            {
                connections.Clear();
            }
        }
    }
}
