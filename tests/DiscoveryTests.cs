using System.Collections.Generic;
using System.IO.SensorServices.Rfid.Client;
using System.Threading;
using Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia;
using Microsoft.SensorServices.Rfid.Dspi;
using PrinterStandIn;
using Xunit;

namespace Telrivia.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// Filled from the provider's event thread under a lock, and read by the test thread.
        /// </summary>
        private readonly List<DiscoveryEventArgs> found = new List<DiscoveryEventArgs>();

        /// <summary>
        /// Polls every 100 ms until count events arrive or the timeout passes, then returns the
        /// total. Asserting a smaller number proves no extra event came: WaitForPrinters(2, 2500)
        /// returning 1 means no second event within about 2.5 seconds.
        /// </summary>
        private int WaitForPrinters(int count, int timeoutMs)
        {
            for (int waited = 0; waited < timeoutMs && found.Count < count; waited += 100)
            {
                Thread.Sleep(100);
            }
            return found.Count;
        }

        [Fact]
        public void DiscoveryRaisesOneEventPerNewPrinterUntilStopped()
        {
            using (Printer printer = new Printer { Port = 0, SnmpPort = 0, Log = false })
            {
                printer.Start();
                IxneVik.SATOGLFinder.SearchAddress = "127.0.0.1";
                IxneVik.SATOGLFinder.SearchPort = printer.SnmpPort;
                IxneVik.SATOGLFinder.SearchTimeout = 500;
                PropertyProfile initParameters = new PropertyProfile();
                initParameters.Add(new PropertyKey("General", "Discovery Interval"), 1);
                SatoPrinterProvider provider = PrinterSession.NewProvider(initParameters);
                provider.DiscoveryEvent += (sender, e) => { lock (found) { found.Add(e); } };

                provider.StartDiscovery();
                Assert.Equal(1, WaitForPrinters(1, 5000));
                Assert.Equal("00-11-22-33-44-55", found[0].DeviceInformation.DeviceId);
                TcpTransportSettings settings = (TcpTransportSettings)found[0].DeviceInformation.ConnectionInformation.TransportSettings;
                Assert.Equal("127.0.0.1:9100", settings.Host + ":" + settings.Port);
                Assert.Equal(1, WaitForPrinters(2, 2500));

                printer.Stop();
                printer.MacAddress = "00-11-22-33-44-66";
                printer.Start();
                Assert.Equal(2, WaitForPrinters(2, 5000));
                Assert.Equal("00-11-22-33-44-66", found[1].DeviceInformation.DeviceId);
                provider.StopDiscovery();
                Assert.Equal(2, WaitForPrinters(3, 2000));

                provider.TriggerDiscovery();
                Assert.Equal(3, found.Count);
                Assert.Equal(3, WaitForPrinters(4, 2000));

                // A scan still running when StopDiscovery is called ends, and reports its printer, before StopDiscovery returns.
                IxneVik.SATOGLFinder.SearchTimeout = 4000;
                // The 4-second search timeout and the 500 ms sleep make StopDiscovery land while a
                // scan is still running.
                provider.StartDiscovery();
                Thread.Sleep(500);
                provider.StopDiscovery();
                Assert.Equal(4, found.Count);
                provider.Shutdown();
            }
        }
    }
}
