/*
 * Starts a printer listener, a provider that logs nothing, and a device proxy pointed at the
 * listener's port, optionally connecting it as the host would. The proxy's two events feed the
 * session's state: each command response overwrites one field, and each notification's event is
 * appended to Events. Send and its wrappers depend on the response event firing before SendMessage
 * returns. Dispose tears down in reverse order: device, then provider, then printer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.SensorServices.Rfid.Client;
using System.Text;
using Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia;
using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Management;
using Microsoft.SensorServices.Rfid.Utilities;
using PrinterStandIn;
using Xunit;

namespace Telrivia.Tests
{
    /// <summary>
    /// A printer stand-in on a free port and a provider connected to it as the host connects.
    /// </summary>
    internal sealed class PrinterSession : IDisposable
    {
        public readonly Printer Printer;
        public readonly SatoPrinterProvider Provider;
        public readonly PhysicalDeviceProxy Device;
        public readonly List<object> Events = new List<object>();
        private ResponseEventArgs response;

        public PrinterSession(bool nx = false, bool connect = true)
        {
            File.Delete("00-00-00-00-00-00.xml");
            // Port 0 is read back after Start as Printer.Port, and Connection uses that port.
            Printer = new Printer { Port = 0, IsNX = nx, Log = false };
            Printer.Start();
            Provider = NewProvider(null);
            Device = Provider.GetDevice(Connection(Printer.Port));
            Device.CmdResponseEvent += (sender, e) => response = e;
            // Notifications are appended under a lock on Events, so code reading Events should
            // take the same lock.
            Device.DeviceNotificationEvent += (sender, e) => { lock (Events) { Events.Add(e.Notification.Event); } };
            // Passing connect false leaves the proxy unconnected, so a test can call
            // SetupConnection itself.
            if (connect)
            {
                Device.SetupConnection(new AuthenticationInformation());
            }
        }

        public static SatoPrinterProvider NewProvider(PropertyProfile initParameters)
        {
            SatoPrinterProvider provider = new SatoPrinterProvider();
            provider.Init(new RfidProviderContext(new ConsoleLogger(EventLevel.Off)), "SatoPrinterProvider", initParameters);
            return provider;
        }

        public static ConnectionInformation Connection(int port)
        {
            return new ConnectionInformation("SatoPrinterProvider", new TcpTransportSettings("127.0.0.1", port));
        }

        /// <summary>
        /// Sends the command and returns the error it was answered with, null for none.
        /// </summary>
        public CommandError Send(Command command)
        {
            // Clearing the field keeps a stale response from passing as this one; if no response
            // arrives during SendMessage, the next line throws on null.
            response = null;
            Device.SendMessage(command);
            Assert.Same(command, response.Command);
            return response.CommandError;
        }

        /// <summary>
        /// Sends the command and checks that it was answered without an error.
        /// </summary>
        public T Reply<T>(T command) where T : Command
        {
            CommandError error = Send(command);
            // Details is read only when an error exists, since it would be dereferenced on null.
            Assert.True(error == null, error == null ? "" : error.Details);
            return command;
        }

        /// <summary>
        /// A vendor defined command with the given name, value pairs.
        /// </summary>
        public static VendorDefinedCommand VendorCommand(string name, params string[] parameters)
        {
            VendorSpecificInformation values = new VendorSpecificInformation();
            // Parameters are read as name, value pairs, so ("a","1","b","2") adds a=1 and b=2; an
            // odd count overruns at i + 1.
            for (int i = 0; i < parameters.Length; i += 2)
            {
                values.Add(parameters[i], parameters[i + 1]);
            }
            return new VendorDefinedCommand(name, values);
        }

        public string Vendor(string name, string reply, params string[] parameters)
        {
            VendorDefinedCommand command = Reply(VendorCommand(name, parameters));
            object value;
            // Returns null when no reply name is given or the reply lacks that entry.
            return reply != null && command.Response.VendorDefinedReplies.TryGetValue(reply, out value) ? (string)value : null;
        }

        /// <summary>
        /// A stored format with a text, a barcode and an RFID field, numbered 1 to 3.
        /// </summary>
        public static byte[] Template(string name, int formatNo)
        {
            // Each '<' becomes ESC and each '>' is dropped, so "<A>" turns into ESC followed by
            // "A"; formatNo 7 is written as "007".
            return Encoding.ASCII.GetBytes(("<A><YS," + formatNo.ToString("000") + "></Y," + name + ">"
                + "</X,1,1,TEXT1><%0><H0100><V0100><L0101><XM>"
                + "</X,1,2,BAR1><%0><H0100><V0200><B103100>"
                + "</X,1,3,TAG><IP0><Z>").Replace("<", "\u001b").Replace(">", ""));
        }

        public void Dispose()
        {
            ((IDisposable)Device).Dispose();
            // The device is disposed before the provider shuts down, and the printer stops last.
            Provider.Shutdown();
            Printer.Stop();
        }
    }
}
