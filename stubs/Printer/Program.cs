// Stand-in for a networked SBPL RFID label printer, written for tests and the example.
using System;
using System.Threading;

namespace PrinterStandIn
{
    /// <summary>
    /// Console entry: runs a Printer until Enter or Ctrl-C.
    /// </summary>
    public static class Program
    {
        /// <summary>Parses the options and runs the printer.</summary>
        public static int Main(string[] args)
        {
            var printer = new Printer();
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": printer.Port = int.Parse(value); i++; break;
                    case "--nx": printer.IsNX = true; break;
                    case "--mac": printer.MacAddress = value; i++; break;
                    case "--snmp-port": printer.SnmpPort = int.Parse(value); i++; break;
                    default:
                        Console.Error.WriteLine("usage: PrinterStandIn.exe [--port N] [--nx] [--mac S] [--snmp-port N]");
                        return 2;
                }
            }

            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                done.Set();
            };
            printer.Start();
            Console.WriteLine("Printer stand-in listening on 127.0.0.1:" + printer.Port
                + (printer.SnmpPort >= 0 ? ", SNMP on UDP port " + printer.SnmpPort : ""));
            if (!Console.IsInputRedirected)
            {
                var reader = new Thread(() =>
                {
                    if (Console.ReadLine() != null)
                    {
                        done.Set();
                    }
                }) { IsBackground = true };
                reader.Start();
            }
            done.WaitOne();
            printer.Stop();
            return 0;
        }
    }
}
