/*
 * Tests the printer provider's metadata and provider properties, a device's connection lifecycle
 * against a live or stopped printer, and the device-level metadata queries. Provider properties
 * are checked through the static metadata, the init parameters and later sets. The connection
 * tests walk a device from unconnected, through setup, a repeated setup, close and a dropped link,
 * and check which calls throw ConnectionDownException at each stage.
 */
using System;
using System.Collections.Generic;
using System.IO.SensorServices.Rfid.Client;
using System.Threading;
using Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia;
using Microsoft.SensorServices.Rfid.Dspi;
using Xunit;

namespace Telrivia.Tests
{
    public class ProviderTests
    {
        private static readonly PropertyKey DiscoveryInterval = new PropertyKey("General", "Discovery Interval");

        [Fact]
        public void MetadataInitPropertiesAndShutdown()
        {
            ProviderMetadata metadata = SatoPrinterProvider.GetProviderMetadata();
            // The init parameters below give 5 and a later set gives 30, and both are accepted in
            // place of this default.
            Assert.Equal(60, metadata.ProviderPropertyMetadata[DiscoveryInterval].DefaultValue);
            Assert.Contains("ADD_TEXT", metadata.VendorExtensionsEntityMetadata.Keys);
            Assert.Contains("RF", metadata.DevicePropertyGroups);

            PropertyProfile initParameters = new PropertyProfile();
            initParameters.Add(DiscoveryInterval, 5);
            SatoPrinterProvider provider = PrinterSession.NewProvider(initParameters);
            provider.SetProviderProperty(new EntityProperty(DiscoveryInterval, 30));
            // A key that is not a provider property is refused with an exception whose message
            // names the property.
            RfidProviderException refused = Assert.Throws<RfidProviderException>(
                () => provider.SetProviderProperty(new EntityProperty(new PropertyKey("General", "Colour"), 1)));
            Assert.Contains("Colour", refused.Message);
            provider.Shutdown();
        }

        [Fact]
        public void ConnectionLifecycle()
        {
            using (PrinterSession session = new PrinterSession(connect: false))
            {
                // GetDevice for the session's connection returns the same instance the session
                // holds, not a new proxy.
                Assert.Same(session.Device, session.Provider.GetDevice(PrinterSession.Connection(session.Printer.Port)));
                Assert.Equal("00-00-00-00-00-00", session.Device.DeviceInformation.DeviceId);
                // Sending before SetupConnection throws instead of queueing the command.
                Assert.Throws<ConnectionDownException>(() => session.Device.SendMessage(new GetCurrentPropertyProfileCommand()));

                session.Device.SetupConnection(new AuthenticationInformation());
                Assert.True(session.Device.IsConnectionAlive());
                // The printer must have received this request during the setup.
                Assert.Contains("\x01SB\x12PC", session.Printer.Requests);
                // Set up again while connected: the first link is closed, not left open beside the new one.
                session.Device.SetupConnection(new AuthenticationInformation());

                session.Device.Close();
                // The printer side sees the close asynchronously, so the test waits up to two
                // seconds for its connection count to reach zero.
                Assert.True(SpinWait.SpinUntil(() => session.Printer.ConnectionCount == 0, 2000));
                Assert.False(session.Device.IsConnectionAlive());
                Assert.Throws<ConnectionDownException>(() => session.Device.SendMessage(new GetCurrentPropertyProfileCommand()));
                // A second Close is refused with the same exception.
                Assert.Throws<ConnectionDownException>(() => session.Device.Close());

                // A link found down is still released by Close.
                session.Device.SetupConnection(new AuthenticationInformation());
                session.Printer.Stop();
                // Waits until the device itself reports the link as down before closing it.
                Assert.True(SpinWait.SpinUntil(() => !session.Device.IsConnectionAlive(), 2000));
                session.Device.Close();
            }
        }

        [Fact]
        public void ConnectingWhereNoPrinterListensFails()
        {
            using (PrinterSession session = new PrinterSession(connect: false))
            {
                // The port is read before Stop, so the device is built for a port where nothing
                // listens.
                int port = session.Printer.Port;
                session.Printer.Stop();
                PhysicalDeviceProxy device = session.Provider.GetDevice(PrinterSession.Connection(port));
                Assert.Throws<ConnectionFailedException>(() => device.SetupConnection(new AuthenticationInformation()));
                // A failed setup leaves the device reporting no live connection.
                Assert.False(device.IsConnectionAlive());
            }
        }

        [Fact]
        public void DeviceMetadata()
        {
            using (PrinterSession session = new PrinterSession())
            {
                PhysicalDeviceProxy device = session.Device;
                Assert.Contains("Tag Read", device.GetPropertyGroupNames());
                Assert.Equal(new[] { "Air Protocols Supported", "Air Protocols In Use" },
                    new List<PropertyKey>(device.GetPropertyMetadata("RF").Keys).ConvertAll(key => key.PropertyName));
                // A null group name returns the metadata of all 11 device properties.
                Assert.Equal(11, device.GetPropertyMetadata(null).Count);
                Assert.Equal(9100, device.GetPropertyMetadata("Network")[new PropertyKey("Network", "Command Port")].DefaultValue);
                // Every listed group has a metadata table, including Tag Read, whose table is
                // empty.
                Assert.All(device.GetPropertyGroupNames(), group => Assert.NotNull(device.GetPropertyMetadata(group)));
                Assert.Empty(device.GetPropertyMetadata("Tag Read"));
                // An unknown group throws instead of returning an empty table.
                Assert.Throws<RfidProviderException>(() => device.GetPropertyMetadata("Colour"));
                Assert.Contains(DeviceCapability.PrintTag, device.GetDeviceCapabilities());
                Assert.Empty(device.GetSources());
                Assert.Equal(FirmwareComparisonInformation.NewerVersion, device.CheckFirmwareCompatibility("/tmp"));
            }
        }
    }
}
