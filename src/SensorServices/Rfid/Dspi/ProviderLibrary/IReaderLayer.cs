/*
 * A reader connection as handed to functions: open, close, state flags and a response event.
 */
namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
{
    public  interface IReaderLayer
    {
        void Open();
        void Close();
        bool Online { get; }
        bool AsynchronousMode { get; }
        event ReaderLayerResponseEventHandler ResponseHandler;

    }
}
