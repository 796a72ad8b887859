/*
 * Callback signatures for a discovery run: one for progress, one for completion, and one per found
 * printer carrying its PrinterInfo.
 */
namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{       
    public delegate void DiscoveringCompleted();
    public delegate void Discovering();
    public delegate void PrinterDiscovered(PrinterInfo printerInfo);
}
