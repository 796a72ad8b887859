/*
 * Serializable carrier pairing a device's DeviceInformation with its PropertyProfile. Both are
 * plain get/set properties over private fields that stay null until assigned.
 */
using System;
using System.IO.SensorServices.Rfid.Client;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    [Serializable]
    public class SatoDiscoveryEventArgs
    {
        private Microsoft.SensorServices.Rfid.Dspi.DeviceInformation deviceInfo;
        private System.IO.SensorServices.Rfid.Client.PropertyProfile propertyProfile;

        public Microsoft.SensorServices.Rfid.Dspi.DeviceInformation DeviceInformation
        {
            get { return deviceInfo; }
            set { deviceInfo = value; }
        }
 
        public System.IO.SensorServices.Rfid.Client.PropertyProfile PropertyProfile
        {
            get { return propertyProfile; }
            set { propertyProfile = value; }
        }
    }
}
