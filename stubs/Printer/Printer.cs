// Stand-in for a networked SBPL RFID label printer, written for tests and the example.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrinterStandIn
{
    /// <summary>One label printed by the stand-in.</summary>
    public class PrintedLabel
    {
        /// <summary>The whole job text, ESC A to ESC Z.</summary>
        public string Raw { get; set; }

        /// <summary>Recalled format number, 0 if none.</summary>
        public int FormatNo { get; set; }

        /// <summary>Field name to data, for a recalled format.</summary>
        public Dictionary<string, string> Fields { get; set; } = new Dictionary<string, string>();

        /// <summary>Data written to the tag, null if none.</summary>
        public string TagData { get; set; }

        /// <summary>Quantity from ESC Q, 1 if absent.</summary>
        public int Quantity { get; set; } = 1;
    }

    /// <summary>SBPL RFID label printer stand-in listening on 127.0.0.1.</summary>
    public class Printer : IDisposable
    {
        private const char STX = '\u0002', ETX = '\u0003', ENQ = '\u0005', ACK = '\u0006';
        private const char DC2 = '\u0012', NAK = '\u0015', ESC = '\u001b';
        private const string FirmwareEnquiry = "\u0001SB\u0012PC";
        private const string NxReboot = "\u0012DC";
        private const string DownloadEot = "\u00041";
        private const int QuietMs = 300;

        private static readonly Dictionary<char, string> ControlNames = new Dictionary<char, string>
        {
            { '\0', "NUL" }, { '\u0001', "SOH" }, { STX, "STX" }, { ETX, "ETX" }, { '\u0004', "EOT" }, { ENQ, "ENQ" },
            { ACK, "ACK" }, { '\n', "LF" }, { '\r', "CR" }, { DC2, "DC2" }, { NAK, "NAK" }, { ESC, "ESC" },
        };

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly string[] AirProtocolIndex = { "EPC Class 0", "EPC Class 1", "GEN 2", "EPC Class 1.19(UCODE)" };

        private readonly object sync = new object();
        private readonly List<PrintedLabel> labels = new List<PrintedLabel>();
        private readonly List<string> requests = new List<string>();
        private readonly ConcurrentDictionary<int, string> templates = new ConcurrentDictionary<int, string>();
        private readonly List<Connection> connections = new List<Connection>();
        private readonly StringBuilder firmwareReceived = new StringBuilder();
        private TcpListener listener;
        private Thread acceptThread;
        private volatile bool running;
        private int reboots;
        private SnmpAgent snmp;

        /// <summary>TCP port; 0 picks a free one, read back after Start.</summary>
        public int Port { get; set; } = 9100;

        /// <summary>UDP port of the SNMP agent answering discovery; -1 (default) for none, 0 for a free one.</summary>
        public int SnmpPort { get; set; } = -1;

        /// <summary>Answer as an NX printer.</summary>
        public bool IsNX { get; set; }

        /// <summary>Printer name (not sent over SBPL).</summary>
        public string Name { get; set; } = "SATO-STANDIN";

        /// <summary>MAC address (not sent over SBPL).</summary>
        public string MacAddress { get; set; } = "00-11-22-33-44-55";

        /// <summary>Printer model; used as the first NX reply line when it contains "NX".</summary>
        public string PrinterType { get; set; } = "GL408e";

        /// <summary>Main firmware version, 16 chars max; must not contain "NX" for a normal printer.</summary>
        public string Firmware { get; set; } = "V1.2.3-STANDIN";

        /// <summary>System version text of the normal firmware reply (34 chars used).</summary>
        public string SystemVersion { get; set; } = "SYS V1.00-STANDIN";

        /// <summary>Status byte answered to ENQ.</summary>
        public char Status { get; set; } = 'A';

        /// <summary>Air protocols answered to ESC /A,0.</summary>
        public List<string> SupportedAirProtocols { get; set; } = new List<string> { "EPC Class 1", "GEN 2" };

        /// <summary>Air protocol answered to ESC /A,1.</summary>
        public string AirProtocolInUse { get; set; } = "GEN 2";

        /// <summary>RFID module firmware (14 chars).</summary>
        public string ModuleFirmware { get; set; } = "RFIDFW V2.01.0";
        /// <summary>RFID module serial number (18 chars).</summary>
        public string ModuleSerial { get; set; } = "SN0000000000001234";
        /// <summary>RFID module FPGA version (6 chars).</summary>
        public string ModuleFpga { get; set; } = "FPGA01";
        /// <summary>RFID module DSP version (5 chars).</summary>
        public string ModuleDsp { get; set; } = "DSP01";
        /// <summary>RFID module output power (5 chars).</summary>
        public string ModuleOutputPower { get; set; } = "170.0";
        /// <summary>RFID module internal retry count (3 chars).</summary>
        public string ModuleInternalRetry { get; set; } = "003";

        /// <summary>Write a log line per request and label to Console.</summary>
        public bool Log { get; set; } = true;

        /// <summary>Tag content; null when no tag has been written.</summary>
        public string TagData { get; set; }

        /// <summary>Copy of every printed label, in order.</summary>
        public List<PrintedLabel> Labels { get { lock (sync) { return labels.ToList(); } } }

        /// <summary>Copy of every request received, raw, in order.</summary>
        public List<string> Requests { get { lock (sync) { return requests.ToList(); } } }

        /// <summary>Format number to stored template text (live, thread-safe; may be seeded).</summary>
        public IDictionary<int, string> Templates { get { return templates; } }

        /// <summary>Number of reboot requests answered.</summary>
        public int Reboots { get { return Volatile.Read(ref reboots); } }

        /// <summary>Number of client connections still open.</summary>
        public int ConnectionCount { get { lock (sync) { return connections.Count; } } }

        /// <summary>All firmware content received in download mode.</summary>
        public string FirmwareReceived { get { lock (sync) { return firmwareReceived.ToString(); } } }

        /// <summary>Starts listening on 127.0.0.1:Port.</summary>
        public void Start()
        {
            if (running)
            {
                return;
            }
            // Binds to the loopback address only, so only clients on the same machine can connect.
            // A networked printer instead answers on its network interface.
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            if (SnmpPort >= 0)
            {
                snmp = new SnmpAgent(SnmpPort, () => Name, () => MacAddress, () => PrinterType);
                snmp.Start();
                SnmpPort = snmp.Port;
            }
            running = true;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "PrinterStandIn accept" };
            acceptThread.Start();
        }

        /// <summary>Closes the listener and every connection.</summary>
        public void Stop()
        {
            if (!running)
            {
                return;
            }
            running = false;
            listener.Stop();
            if (snmp != null)
            {
                snmp.Dispose();
                snmp = null;
            }
            List<Connection> open;
            lock (sync)
            {
                open = connections.ToList();
            }
            foreach (Connection c in open)
            {
                c.Close();
            }
            acceptThread.Join(2000);
            foreach (Connection c in open)
            {
                c.Thread.Join(2000);
            }
        }

        /// <summary>Same as Stop.</summary>
        public void Dispose()
        {
            Stop();
        }

        /// <summary>Waits until at least count labels are printed.</summary>
        public bool WaitForLabels(int count, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (sync)
            {
                while (labels.Count < count)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                    {
                        return false;
                    }
                    Monitor.Wait(sync, left);
                }
                return true;
            }
        }

        private void AcceptLoop()
        {
            while (running)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    if (!running)
                    {
                        return;
                    }
                    Thread.Sleep(50);
                    continue;
                }
                var c = new Connection { Socket = socket };
                c.Thread = new Thread(() => ReadLoop(c)) { IsBackground = true, Name = "PrinterStandIn reader" };
                lock (sync)
                {
                    connections.Add(c);
                }
                Write("connection from " + socket.RemoteEndPoint);
                c.Thread.Start();
            }
        }

        private void ReadLoop(Connection c)
        {
            byte[] buf = new byte[8192];
            try
            {
                while (running)
                {
                    if (!c.Socket.Poll(50000, SelectMode.SelectRead))
                    {
                        CheckDownloadReply(c);
                        continue;
                    }
                    int n = c.Socket.Receive(buf);
                    if (n <= 0)
                    {
                        break;
                    }
                    c.Buffer += Latin1.GetString(buf, 0, n);
                    Drain(c);
                }
            }
            catch (Exception e)
            {
                if (running)
                {
                    Write("connection error: " + e.Message);
                }
            }
            finally
            {
                c.Close();
                lock (sync)
                {
                    connections.Remove(c);
                }
                Write("connection closed");
            }
        }

        /// <summary>Handles whole requests from the front of the connection buffer.</summary>
        private void Drain(Connection c)
        {
            while (c.Buffer.Length > 0)
            {
                string b = c.Buffer;
                if (c.Download)
                {
                    c.Buffer = "";
                    HandleDownloadPacket(c, b);
                    continue;
                }
                string request = new[] { FirmwareEnquiry, ENQ.ToString(), NxReboot }
                    .FirstOrDefault(t => b.StartsWith(t, StringComparison.Ordinal));
                if (request == null && b.StartsWith(ESC + "A", StringComparison.Ordinal))
                {
                    int end = b.IndexOf(ESC + "Z", 2, StringComparison.Ordinal);
                    if (end < 0)
                    {
                        return;
                    }
                    request = b.Substring(0, end + 2);
                }
                else if (request == null && (b == ESC.ToString() || FirmwareEnquiry.StartsWith(b, StringComparison.Ordinal)
                    || NxReboot.StartsWith(b, StringComparison.Ordinal)))
                {
                    return;
                }
                if (request == null)
                {
                    c.Buffer = b.Substring(1);
                    continue;
                }
                c.Buffer = b.Substring(request.Length);
                Record(request);
                string reply = request[0] == ESC ? HandleJob(c, request) : HandleControl(c, request);
                Reply(c, reply);
            }
        }

        private string HandleControl(Connection c, string request)
        {
            if (request == FirmwareEnquiry)
            {
                if (IsNX)
                {
                    string model = (PrinterType ?? "").Contains("NX") ? PrinterType : "CL4NX Plus";
                    return STX + model + "\n" + "MAIN FW Ver:" + Firmware + "\n" + "BOOT FW Ver:1.00\n" + ETX;
                }
                return STX + Fit(Firmware, 16) + Fit(SystemVersion, 34) + ETX;
            }
            if (request == ENQ.ToString())
            {
                return STX + "00" + Status + "000000" + new string(' ', 21) + ETX;
            }
            return Reboot(c);
        }

        /// <summary>
        /// Only counts the request, clears the connection's download and pending-ACK flags and
        /// replies. The stub keeps running and leaves the socket open, whereas a printer that
        /// restarts drops its connections.
        /// </summary>
        private string Reboot(Connection c)
        {
            Interlocked.Increment(ref reboots);
            c.Download = false;
            c.AckPending = false;
            return STX + "RS" + ETX;
        }

        /// <summary>Handles one ESC A .. ESC Z job; returns the reply or null.</summary>
        private string HandleJob(Connection c, string job)
        {
            c.AckPending = false;
            if (job.Contains(ESC + "YS,"))
            {
                int number = ParseInt(After(job, ESC + "YS,"));
                templates[number] = job;
                Write("template " + number + " '" + TemplateName(job) + "' stored");
                return null;
            }
            if (job.Contains(ESC + "/A,0"))
            {
                return STX + "[/A,0]" + string.Join(",", SupportedAirProtocols) + ETX;
            }
            if (job.Contains(ESC + "/A,1"))
            {
                return STX + "[/A,1]" + AirProtocolInUse + ETX;
            }
            if (job.Contains(ESC + "/A,2,"))
            {
                int index = ParseInt(After(job, ESC + "/A,2,"));
                if (index >= 0 && index < AirProtocolIndex.Length && SupportedAirProtocols.Contains(AirProtocolIndex[index]))
                {
                    AirProtocolInUse = AirProtocolIndex[index];
                    return ACK.ToString();
                }
                return NAK.ToString();
            }
            if (job.Contains(ESC + "/G,1"))
            {
                return STX + "[/G,1]" + string.Join(",", SortedTemplates().Select(TemplateName)) + ETX;
            }
            if (job.Contains(ESC + "/G,2"))
            {
                return STX + "[/G,2]" + string.Concat(SortedTemplates()) + ETX;
            }
            if (job.Contains(ESC + "/G,4,"))
            {
                string name = After(job, ESC + "/G,4,").TrimEnd('\0', ' ');
                string text = SortedTemplates().FirstOrDefault(t => TemplateName(t) == name);
                return text == null ? NAK.ToString() : STX + "[/G,4]" + text + ETX;
            }
            if (job.Contains(ESC + "/R,1,"))
            {
                string removed;
                return templates.TryRemove(ParseInt(After(job, ESC + "/R,1,")), out removed) ? ACK.ToString() : NAK.ToString();
            }
            if (job.Contains(ESC + "IP1"))
            {
                return STX + TagOrError() + ETX;
            }
            if (job.Contains(DC2 + "PJ"))
            {
                return STX + "U1," + TagOrError() + ",OK" + ETX;
            }
            if (job.Contains(ESC + "/S"))
            {
                return STX + Fit(ModuleFirmware, 14) + Fit(ModuleSerial, 18) + Fit(ModuleFpga, 6)
                    + Fit(ModuleDsp, 5) + Fit(ModuleOutputPower, 5) + Fit(ModuleInternalRetry, 3) + ETX;
            }
            if (job.Contains(ESC + "DL" + ESC))
            {
                c.Download = true;
                Write("firmware download mode");
                return null;
            }
            if (job.Contains(ESC + "RS0"))
            {
                return Reboot(c);
            }
            return Print(job);
        }

        /// <summary>Records a print job as a label; NAK for an unknown format.</summary>
        private string Print(string job)
        {
            // A print job is only recorded as a PrintedLabel, with any tag data copied into
            // TagData. Nothing is printed and no physical tag is encoded.
            var label = new PrintedLabel { Raw = job };
            Match qty = Regex.Match(job, "\u001bQ(\\d+)");
            label.Quantity = qty.Success ? int.Parse(qty.Groups[1].Value) : 1;
            label.TagData = After(job, ESC + "IP0");
            string recall = After(job, ESC + "YR,");
            if (recall != null)
            {
                label.FormatNo = ParseInt(recall);
                string template;
                if (!templates.TryGetValue(label.FormatNo, out template))
                {
                    Write("format " + label.FormatNo + " not stored");
                    return NAK.ToString();
                }
                FillFields(template, job, label);
            }
            if (label.TagData != null)
            {
                TagData = label.TagData;
            }
            int count;
            lock (sync)
            {
                labels.Add(label);
                count = labels.Count;
                Monitor.PulseAll(sync);
            }
            Write("label #" + count + " format=" + label.FormatNo + " qty=" + label.Quantity
                + " tag=" + (label.TagData ?? "-") + " fields={"
                + string.Join(", ", label.Fields.Select(f => f.Key + "=" + f.Value)) + "}");
            return null;
        }

        /// <summary>Maps each ESC /D,k,data of the job onto the template field whose sequence is k.</summary>
        private static void FillFields(string template, string job, PrintedLabel label)
        {
            var data = new Dictionary<int, string>();
            foreach (Match m in Regex.Matches(job, "\u001b/D,(\\d+),([^\u001b]*)"))
            {
                data[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
            }
            string pattern = "\u001b/X,[^,\u001b]*,(\\d+),([^\u001b]*)(.*?)(?=\u001b/X|\u001bZ)";
            foreach (Match m in Regex.Matches(template, pattern, RegexOptions.Singleline))
            {
                string value;
                if (data.TryGetValue(int.Parse(m.Groups[1].Value), out value))
                {
                    label.Fields[m.Groups[2].Value] = value;
                    if (m.Groups[3].Value.StartsWith(ESC + "IP0", StringComparison.Ordinal))
                    {
                        label.TagData = value;
                    }
                }
            }
        }

        /// <summary>Download mode: EOT 1 answers DL, content is stored and answered ACK after a quiet time.</summary>
        private void HandleDownloadPacket(Connection c, string packet)
        {
            if (packet == DownloadEot)
            {
                c.AckPending = false;
                Record(packet);
                Reply(c, STX + "DL" + ETX);
                return;
            }
            bool job = packet.StartsWith(ESC + "A", StringComparison.Ordinal) && packet.Contains(ESC + "Z");
            if (job || packet.StartsWith(NxReboot, StringComparison.Ordinal))
            {
                c.AckPending = false;
                int length = job ? packet.IndexOf(ESC + "Z", StringComparison.Ordinal) + 2 : NxReboot.Length;
                string request = packet.Substring(0, length);
                c.Buffer = packet.Substring(length) + c.Buffer;
                Record(request);
                Reply(c, job ? HandleJob(c, request) : Reboot(c));
                return;
            }
            Record(packet);
            lock (sync)
            {
                // Firmware content is only appended here and acknowledged later by
                // CheckDownloadReply. Nothing is installed and Firmware keeps its value, unlike a
                // printer, which loads the downloaded firmware.
                firmwareReceived.Append(packet);
            }
            c.AckPending = true;
            c.LastContent = DateTime.UtcNow;
        }

        /// <summary>Sends the pending ACK once the line has been quiet long enough.</summary>
        private void CheckDownloadReply(Connection c)
        {
            if (c.AckPending && (DateTime.UtcNow - c.LastContent).TotalMilliseconds >= QuietMs)
            {
                c.AckPending = false;
                Reply(c, ACK.ToString());
            }
        }

        private string TagOrError()
        {
            string tag = TagData;
            return tag ?? "4550435F5461675F457272";
        }

        private void Record(string request)
        {
            lock (sync)
            {
                requests.Add(request);
            }
            Write("<- " + Show(request));
        }

        private void Reply(Connection c, string reply)
        {
            if (reply == null)
            {
                return;
            }
            Write("-> " + Show(reply));
            lock (c)
            {
                c.Socket.Send(Latin1.GetBytes(reply));
            }
        }

        private void Write(string line)
        {
            if (Log)
            {
                Console.WriteLine("[printer:" + Port + "] " + line);
            }
        }

        private IEnumerable<string> SortedTemplates()
        {
            return templates.ToArray().OrderBy(t => t.Key).Select(t => t.Value);
        }

        /// <summary>Name from ESC /Y,NAME, trailing NUL and space trimmed.</summary>
        private static string TemplateName(string template)
        {
            return (After(template, ESC + "/Y,") ?? "").TrimEnd('\0', ' ');
        }

        /// <summary>Text after the first marker up to the next ESC, or null if absent.</summary>
        private static string After(string text, string marker)
        {
            int i = text.IndexOf(marker, StringComparison.Ordinal);
            return i < 0 ? null : UpToEsc(text, i + marker.Length);
        }

        private static string UpToEsc(string text, int start)
        {
            int end = text.IndexOf(ESC, start);
            return end < 0 ? text.Substring(start) : text.Substring(start, end - start);
        }

        private static int ParseInt(string s)
        {
            int n;
            return int.TryParse((s ?? "").Trim(), out n) ? n : -1;
        }

        private static string Fit(string s, int width)
        {
            s = s ?? "";
            return s.Length > width ? s.Substring(0, width) : s.PadRight(width);
        }

        /// <summary>Shows control characters as &lt;ESC&gt;, &lt;STX&gt; and so on.</summary>
        private static string Show(string s)
        {
            var sb = new StringBuilder();
            foreach (char ch in s.Length > 300 ? s.Substring(0, 300) : s)
            {
                string name;
                if (ControlNames.TryGetValue(ch, out name))
                {
                    sb.Append('<').Append(name).Append('>');
                }
                else
                {
                    sb.Append(ch < ' ' || ch > '~' ? "<" + ((int)ch).ToString("X2") + ">" : ch.ToString());
                }
            }
            return s.Length > 300 ? sb + "...(" + s.Length + " chars)" : sb.ToString();
        }

        /// <summary>State of one client connection.</summary>
        private class Connection
        {
            public Socket Socket;
            public Thread Thread;
            public string Buffer = "";
            public bool Download;
            public bool AckPending;
            public DateTime LastContent;

            public void Close()
            {
                try
                {
                    Socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                Socket.Close();
            }
        }
    }
}
