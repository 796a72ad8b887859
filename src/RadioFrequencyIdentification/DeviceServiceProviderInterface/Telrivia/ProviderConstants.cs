using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// Values shared by the provider's classes.
    /// </summary>
    internal static class ProviderConstants
    {
        /// <summary>
        /// Thrown when a printer is used without a live connection; the same instance as the
        /// connection manager's.
        /// </summary>
        internal static readonly ConnectionDownException connectionDownException = ConnectionManager.connectionDownException;
    }
}
