// Stand-in for the RFID host server's management API: the event level only.
namespace Microsoft.SensorServices.Rfid.Management
{
    /// <summary>
    /// Levels of logging and of events, from none to the most detail.
    /// </summary>
    public enum EventLevel
    {
        Off = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Verbose = 4
    }
}
