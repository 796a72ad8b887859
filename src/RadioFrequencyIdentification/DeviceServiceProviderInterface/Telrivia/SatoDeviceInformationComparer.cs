using System.Collections.Generic;
using Microsoft.SensorServices.Rfid.Dspi;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// Two printers are the same when they have the same device id and are reached at the same
    /// host and port.
    /// </summary>
    public class SatoDeviceInformationComparer : IEqualityComparer<DeviceInformation>
    {
        public bool Equals(DeviceInformation x, DeviceInformation y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }
            return x.DeviceId == y.DeviceId && Address(x) == Address(y);
        }

        public int GetHashCode(DeviceInformation deviceInformation)
        {
            return (deviceInformation.DeviceId + "|" + Address(deviceInformation)).GetHashCode();
        }

        private static string Address(DeviceInformation deviceInformation)
        {
            TcpTransportSettings settings = deviceInformation.ConnectionInformation.TransportSettings as TcpTransportSettings;
            return settings == null ? "" : settings.Host + ":" + settings.Port;
        }
    }
}
