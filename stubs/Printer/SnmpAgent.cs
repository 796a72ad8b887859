// Stand-in SNMP agent of the printer stand-in, answering the discovery's SNMP v1 get requests.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PrinterStandIn
{
    /// <summary>
    /// Answers SNMP v1 GetRequests with community "public" on 127.0.0.1 over UDP. Knows sysDescr.0
    /// (the printer type), sysName.0 and ifPhysAddress.1 (the MAC bytes); any other
    /// OID gets noSuchName.
    /// </summary>
    public class SnmpAgent : IDisposable
    {
        private const string OidSysDescr = "1.3.6.1.2.1.1.1.0";
        private const string OidSysName = "1.3.6.1.2.1.1.5.0";
        private const string OidIfPhysAddress = "1.3.6.1.2.1.2.2.1.6.1";

        private readonly UdpClient udp;
        private readonly Func<string> name;
        private readonly Func<string> macAddress;
        private readonly Func<string> printerType;
        private Thread thread;
        private volatile bool disposed;

        /// <summary>
        /// Binds UDP 127.0.0.1:port (0 = any free port). The values are read at each request.
        /// </summary>
        public SnmpAgent(int port, Func<string> name, Func<string> macAddress, Func<string> printerType)
        {
            this.name = name;
            this.macAddress = macAddress;
            this.printerType = printerType;
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// The port actually bound.
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// Starts answering on a background thread.
        /// </summary>
        public void Start()
        {
            if (thread != null)
            {
                return;
            }
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "SnmpAgent";
            thread.Start();
        }

        /// <summary>
        /// Closes the socket, which ends the thread.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            udp.Close();
        }

        private void Run()
        {
            while (!disposed)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request;
                try
                {
                    request = udp.Receive(ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                try
                {
                    byte[] reply = Answer(request);
                    if (reply != null)
                    {
                        udp.Send(reply, reply.Length, from);
                    }
                }
                catch (Exception)
                {
                    // A malformed request, or the socket closed meanwhile: no answer.
                }
            }
        }

        /// <summary>
        /// The GetResponse to a v1 "public" GetRequest, or null for anything else.
        /// </summary>
        private byte[] Answer(byte[] data)
        {
            int pos = 0;
            int start, length;
            if (Read(data, ref pos, data.Length, out start, out length) != 0x30)
            {
                return null;
            }
            int end = start + length;
            pos = start;
            if (Read(data, ref pos, end, out start, out length) != 0x02 || length != 1 || data[start] != 0)
            {
                return null;
            }
            if (Read(data, ref pos, end, out start, out length) != 0x04 || Encoding.ASCII.GetString(data, start, length) != "public")
            {
                return null;
            }
            // Only GetRequest PDUs are answered here; an SNMP v1 agent as the standard describes
            // it also answers GetNextRequest, which gets no reply at all from this stub.
            if (Read(data, ref pos, end, out start, out length) != 0xA0)
            {
                return null;
            }
            end = start + length;
            pos = start;

            // The request id is echoed as sent; error status and index are skipped.
            int idStart = pos;
            if (Read(data, ref pos, end, out start, out length) != 0x02)
            {
                return null;
            }
            byte[] requestId = Slice(data, idStart, pos - idStart);
            Read(data, ref pos, end, out start, out length);
            Read(data, ref pos, end, out start, out length);
            if (Read(data, ref pos, end, out start, out length) != 0x30)
            {
                return null;
            }
            end = start + length;
            pos = start;

            List<byte> varbinds = new List<byte>();
            int errorIndex = 0;
            for (int index = 1; pos < end; index++)
            {
                if (Read(data, ref pos, end, out start, out length) != 0x30)
                {
                    return null;
                }
                int inner = start;
                int oidTlv = inner;
                if (Read(data, ref inner, start + length, out start, out length) != 0x06)
                {
                    return null;
                }
                byte[] oid = Slice(data, oidTlv, inner - oidTlv);
                byte[] value = Value(OidText(data, start, length));
                if (value == null)
                {
                    value = new byte[] { 0x05, 0x00 };
                    if (errorIndex == 0)
                    {
                        errorIndex = index;
                    }
                }
                varbinds.AddRange(Tlv(0x30, Concat(oid, value)));
            }

            byte[] pdu = Concat(requestId, Integer(errorIndex == 0 ? 0 : 2), Integer(errorIndex), Tlv(0x30, varbinds.ToArray()));
            return Tlv(0x30, Concat(Integer(0), Tlv(0x04, Encoding.ASCII.GetBytes("public")), Tlv(0xA2, pdu)));
        }

        /// <summary>
        /// Encoded value of a known OID, or null.
        /// </summary>
        private byte[] Value(string oid)
        {
            switch (oid)
            {
                case OidSysName:
                    return Tlv(0x04, Encoding.ASCII.GetBytes(name() ?? ""));
                case OidSysDescr:
                    return Tlv(0x04, Encoding.ASCII.GetBytes(printerType() ?? ""));
                case OidIfPhysAddress:
                    List<byte> mac = new List<byte>();
                    foreach (string part in (macAddress() ?? "").Split('-', ':'))
                    {
                        if (part.Length > 0)
                        {
                            mac.Add(Convert.ToByte(part, 16));
                        }
                    }
                    return Tlv(0x04, mac.ToArray());
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads the tag and length at pos, moves pos past the content and returns the tag; -1 when
        /// they do not fit before end.
        /// </summary>
        private static int Read(byte[] data, ref int pos, int end, out int start, out int length)
        {
            start = length = 0;
            if (pos + 2 > end)
            {
                return -1;
            }
            int tag = data[pos];
            length = data[pos + 1];
            pos += 2;
            // Only long-form lengths with one or two length bytes are read; BER also allows longer
            // length fields, and messages using them are dropped here.
            if (length > 0x80 && length <= 0x82)
            {
                int count = length & 0x7F;
                length = 0;
                for (; count > 0 && pos < end; count--)
                {
                    length = (length << 8) | data[pos++];
                }
            }
            else if (length >= 0x80)
            {
                return -1;
            }
            if (length > end - pos)
            {
                return -1;
            }
            start = pos;
            pos += length;
            return tag;
        }

        private static string OidText(byte[] data, int start, int length)
        {
            StringBuilder text = new StringBuilder();
            long arc = 0;
            for (int i = start; i < start + length; i++)
            {
                arc = (arc << 7) | (long)(data[i] & 0x7F);
                if ((data[i] & 0x80) == 0)
                {
                    text.Append(text.Length == 0 ? (arc / 40) + "." + (arc % 40) : "." + arc);
                    arc = 0;
                }
            }
            return text.ToString();
        }

        private static byte[] Tlv(byte tag, byte[] content)
        {
            List<byte> output = new List<byte> { tag };
            if (content.Length >= 0x80)
            {
                output.Add(0x82);
                output.Add((byte)(content.Length >> 8));
            }
            output.Add((byte)content.Length);
            output.AddRange(content);
            return output.ToArray();
        }

        /// <summary>
        /// INTEGER of a value from 0 to 32767.
        /// </summary>
        private static byte[] Integer(int value)
        {
            return Tlv(0x02, value < 0x80 ? new byte[] { (byte)value } : new byte[] { (byte)(value >> 8), (byte)value });
        }

        private static byte[] Concat(params byte[][] parts)
        {
            List<byte> output = new List<byte>();
            foreach (byte[] part in parts)
            {
                output.AddRange(part);
            }
            return output.ToArray();
        }

        private static byte[] Slice(byte[] data, int start, int length)
        {
            byte[] part = new byte[length];
            Array.Copy(data, start, part, 0, length);
            return part;
        }
    }
}
