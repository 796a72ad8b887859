/*
 * Main checks the arguments, installs a console logger at warning level in the logger factory and
 * the provider context, then sends the provider down either the discovery path or the
 * single-printer path. The provider is shut down in the finally block whether that path returns or
 * throws. On the printer path, event handlers are attached before the connection is set up and the
 * commands are sent, so responses and notifications route to PrintResponse and the console.
 * Discovery sets static search settings on the finder, then waits out its timeout on the calling
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO.SensorServices.Rfid.Client;
using System.Threading;
using Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Management;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Example
{
    /// <summary>
    /// Does the host's part: loads the provider, connects to one printer, sends a few commands and
    /// prints every response and notification. "discover" mode scans for printers instead.
    /// Usage: Example.exe HOST [PORT]   or   Example.exe discover SEARCH_ADDRESS [SNMP_PORT]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments, only the usage text is printed, and exit code 2 separates this
            // from a normal run, which returns 0.
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: Example.exe HOST [PORT] | Example.exe discover SEARCH_ADDRESS [SNMP_PORT]");
                return 2;
            }
            ConsoleLogger logger = new ConsoleLogger(EventLevel.Warning);
            LoggerFactory.GetLoggerFactory().SetLogger(logger);
            SatoPrinterProvider provider = new SatoPrinterProvider();
            provider.Init(new RfidProviderContext(logger), "SatoPrinterProvider", null);
            try
            {
                if (args[0] == "discover")
                {
                    // The SNMP port defaults to 161 when it is omitted; int.Parse throws
                    // FormatException for non-numeric text.
                    Discover(provider, args[1], args.Length > 2 ? int.Parse(args[2]) : 161);
                }
                else
                {
                    // The TCP port defaults to 9100 when only the host is given.
                    UsePrinter(provider, args[0], args.Length > 1 ? int.Parse(args[1]) : 9100);
                }
                return 0;
            }
            finally
            {
                provider.Shutdown();
            }
        }

        private static void UsePrinter(SatoPrinterProvider provider, string host, int port)
        {
            PhysicalDeviceProxy printer = provider.GetDevice(
                new ConnectionInformation("SatoPrinterProvider", new TcpTransportSettings(host, port)));
            // Subscribed before SetupConnection and the sends, so events raised by those calls are
            // already handled.
            printer.CmdResponseEvent += (sender, e) => PrintResponse(e);
            printer.DeviceNotificationEvent += (sender, e) => Console.WriteLine("Notification: " + e.Notification.Event);
            printer.SetupConnection(new AuthenticationInformation());
            Console.WriteLine("Connected to {0}:{1}, device id {2}", host, port, printer.DeviceInformation.DeviceId);

            printer.SendMessage(new GetPropertyCommand(new PropertyKey("General", "Firmware version")));
            printer.SendMessage(new GetAllPrintTemplateNamesCommand());
            // Its reply is a set of key/value pairs, which PrintResponse lists one per line.
            printer.SendMessage(new VendorDefinedCommand("VENDOR_COMMAND_LIST", new VendorSpecificInformation()));

            printer.Close();
        }

        private static void Discover(SatoPrinterProvider provider, string searchAddress, int snmpPort)
        {
            // These are static settings on the finder, so they have to be set before
            // StartDiscovery reads them.
            IxneVik.SATOGLFinder.SearchAddress = searchAddress;
            IxneVik.SATOGLFinder.SearchPort = snmpPort;
            provider.DiscoveryEvent += (sender, e) => Console.WriteLine("Discovered printer {0} at {1}",
                e.DeviceInformation.DeviceId, e.DeviceInformation.ConnectionInformation.TransportSettings);
            provider.StartDiscovery();
            // Blocks this thread for SearchTimeout plus 1000 milliseconds before calling
            // StopDiscovery.
            Thread.Sleep(IxneVik.SATOGLFinder.SearchTimeout + 1000);
            provider.StopDiscovery();
        }

        private static void PrintResponse(ResponseEventArgs e)
        {
            // The error check comes first, so a failed command of any type never reads its
            // Response. A successful command of an unlisted type prints nothing.
            if (e.CommandError != null)
            {
                Console.WriteLine("{0}: error {1}: {2}", e.Command.GetType().Name, e.CommandError.ErrorCode.Description, e.CommandError.Details);
            }
            else if (e.Command is GetPropertyCommand)
            {
                EntityProperty property = ((GetPropertyCommand)e.Command).Response.Property;
                Console.WriteLine("{0} = {1}", property.Key, property.PropertyValue);
            }
            else if (e.Command is GetAllPrintTemplateNamesCommand)
            {
                Console.WriteLine("Print templates: [{0}]", string.Join(", ", ((GetAllPrintTemplateNamesCommand)e.Command).Response.TemplateNames));
            }
            else if (e.Command is VendorDefinedCommand)
            {
                Console.WriteLine("Vendor-defined commands:");
                foreach (KeyValuePair<string, object> reply in ((VendorDefinedCommand)e.Command).Response.VendorDefinedReplies)
                {
                    // {0,-30} left-aligns the key in a 30-character column, so a 12-character key
                    // is followed by 18 spaces before the value.
                    Console.WriteLine("  {0,-30} {1}", reply.Key, reply.Value);
                }
            }
        }
    }
}
