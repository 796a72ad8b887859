/*
 * Finds printers on the local network over SNMP v1. Discover sends a single UDP GetRequest for
 * sysName, ifPhysAddress and sysDescr, then polls the socket until SearchTimeout runs out, passing
 * each datagram to HandleReply. HandleReply uses ParseMessage to decode the datagram and merges
 * the values into one row per source IP in the shared static resultList. EncodeRequest and its
 * helpers write the BER bytes by hand, and ReadTlv, ReadInteger and ReadOid read them back. A lock
 * serialises whole Discover calls, and each call clears the results of the one before.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.SensorServices.Rfid.Utilities;

namespace IxneVik
{
    /// <summary>
    /// Finds SATO printers on the network: sends one SNMP v1 GetRequest over UDP and keeps one
    /// result row per address that answers within the search time.
    /// </summary>
    public static class SATOGLFinder
    {
        /// <summary>
        /// sysDescr.0, read as the printer type.
        /// </summary>
        private const string OidSysDescr = "1.3.6.1.2.1.1.1.0";

        /// <summary>
        /// sysName.0, read as the printer name.
        /// </summary>
        private const string OidSysName = "1.3.6.1.2.1.1.5.0";

        /// <summary>
        /// ifPhysAddress.1, read as the MAC address.
        /// </summary>
        private const string OidIfPhysAddress = "1.3.6.1.2.1.2.2.1.6.1";

        /// <summary>
        /// SNMP v1 is sent as version number 0 on the wire, and ParseMessage rejects any reply
        /// whose version is not this value.
        /// </summary>
        private const byte SnmpVersion1 = 0;
        private const byte TagInteger = 0x02;
        private const byte TagOctetString = 0x04;
        private const byte TagNull = 0x05;
        private const byte TagOid = 0x06;
        private const byte TagSequence = 0x30;
        /// <summary>
        /// GetRequest and GetResponse are context-specific constructed tags. HandleReply accepts
        /// only GetResponse.
        /// </summary>
        private const byte PduGetRequest = 0xA0;
        private const byte PduGetResponse = 0xA2;
        private const string Community = "public";

        /// <summary>
        /// The OIDs asked for in each request, in this order.
        /// </summary>
        private static readonly string[] RequestedOids =
        {
            OidSysName, OidIfPhysAddress, OidSysDescr
        };

        /// <summary>
        /// Guards resultList and lastRequestId, so two Discover calls never interleave their
        /// clearing, sending and collecting.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Readers see this same list through ResultList, so its contents change when the next
        /// Discover starts.
        /// </summary>
        private static readonly List<string[]> resultList = new List<string[]>();
        private static ILogger logger;
        /// <summary>
        /// Starts at 0 and is advanced before each use, so the first request carries id 1.
        /// </summary>
        private static byte lastRequestId;
        private static string searchAddress = "255.255.255.255";
        private static int searchPort = 161;
        private static int searchTimeout = 2000;

        /// <summary>
        /// Address the request is sent to; the broadcast address by default.
        /// </summary>
        public static string SearchAddress
        {
            get { return searchAddress; }
            set { searchAddress = value; }
        }

        /// <summary>
        /// UDP port the request is sent to; the SNMP port by default.
        /// </summary>
        public static int SearchPort
        {
            get { return searchPort; }
            set { searchPort = value; }
        }

        /// <summary>
        /// How long Discover collects replies, in milliseconds.
        /// </summary>
        public static int SearchTimeout
        {
            get { return searchTimeout; }
            set { searchTimeout = value; }
        }

        /// <summary>
        /// Rows of the last Discover, each a string[8] indexed by eResultIdx. Cleared at each Discover.
        /// </summary>
        public static List<string[]> ResultList
        {
            get { return resultList; }
        }

        /// <summary>
        /// Sets the logger used by Discover.
        /// </summary>
        public static void SetLogger(ILogger newLogger)
        {
            // Discover and HandleReply write through this logger, so it is set before Discover
            // runs.
            logger = newLogger;
        }

        /// <summary>
        /// Sends the request, collects the replies for SearchTimeout milliseconds and fills
        /// ResultList. Returns the number of printers found; on a socket error, what it has.
        /// </summary>
        public static int Discover()
        {
            lock (sync)
            {
                // Clearing first means the count returned covers only replies to this call's
                // request.
                resultList.Clear();
                // Ids cycle 1..255 and skip 0. After 255 the next id is 1, and replies still
                // carrying an older id are then rejected in HandleReply.
                lastRequestId = (byte)(lastRequestId == 255 ? 1 : lastRequestId + 1);
                byte requestId = lastRequestId;
                Socket socket = null;
                try
                {
                    // A SearchAddress that IPAddress.Parse cannot read throws here; the outer
                    // catch logs it and Discover returns 0.
                    IPEndPoint target = new IPEndPoint(IPAddress.Parse(SearchAddress), SearchPort);
                    socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    // Binding to port 0 takes an ephemeral local port, and the printers answer to
                    // that port.
                    socket.Bind(new IPEndPoint(IPAddress.Any, 0));

                    logger.Verbose("SATOGLFinder, SNMP GetRequest {0} to {1}", requestId, target);
                    // All three OIDs go in one datagram, so each printer normally answers with a
                    // single response carrying all three values.
                    socket.SendTo(EncodeRequest(MakeRequest(requestId, RequestedOids)), target);

                    // 65536 bytes is larger than any UDP payload, so a single ReceiveFrom never
                    // truncates a datagram.
                    byte[] buffer = new byte[65536];
                    Stopwatch watch = Stopwatch.StartNew();
                    while (true)
                    {
                        // The time left is measured from the send. Replies that arrive do not
                        // extend the search; they only use up the remaining window.
                        long left = SearchTimeout - watch.ElapsedMilliseconds;
                        // Socket.Poll takes microseconds, so the milliseconds are multiplied by
                        // 1000. The cap keeps the product within int: with the default 2000 ms the
                        // first wait is 2,000,000 µs.
                        if (left <= 0 || !socket.Poll((int)Math.Min(left, int.MaxValue / 1000) * 1000, SelectMode.SelectRead))
                        {
                            break;
                        }

                        // ReceiveFrom overwrites this with the sender's address, and HandleReply
                        // keys the result row on it.
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int count;
                        try
                        {
                            count = socket.ReceiveFrom(buffer, ref from);
                        }
                        catch (SocketException exc)
                        {
                            if (exc.SocketErrorCode != SocketError.ConnectionReset)
                            {
                                throw;
                            }
                            // An ICMP port unreachable from some address; keep listening.
                            continue;
                        }
                        // Malformed or unrelated datagrams are dropped inside HandleReply, so the
                        // loop keeps listening until the time runs out.
                        HandleReply((IPEndPoint)from, buffer, count, requestId);
                    }
                }
                catch (Exception exc)
                {
                    // Any failure ends the search here. Rows collected before it stay in
                    // resultList and are counted in the return value.
                    logger.Error("SATOGLFinder, discovery failed: {0}", exc.Message);
                }
                finally
                {
                    if (socket != null)
                    {
                        // The finally closes the socket on every path, including a failure in
                        // Parse before the socket exists (socket is still null then).
                        socket.Close();
                    }
                }

                logger.Verbose("SATOGLFinder, {0} printer(s) answered", resultList.Count);
                return resultList.Count;
            }
        }

        /// <summary>
        /// Takes the values of one reply into the row of its source address.
        /// </summary>
        private static void HandleReply(IPEndPoint from, byte[] data, int count, byte requestId)
        {
            SNMP_Struct header;
            List<SNMP_Struct> varbinds = new List<SNMP_Struct>();
            // The header must be a GetResponse carrying this call's request id; anything else,
            // including a GetRequest that reaches the socket, is logged and skipped.
            if (!ParseMessage(data, count, out header, varbinds)
                || header.PDUtype != PduGetResponse || header.RequestId != requestId)
            {
                logger.Verbose("SATOGLFinder, ignored a datagram from {0}", from);
                return;
            }

            string ip = from.Address.ToString();
            string[] row = null;
            // Rows are found by the IP text, so a printer that answers more than once fills a
            // single row.
            foreach (string[] result in resultList)
            {
                if (result[(int)eResultIdx.eIP] == ip)
                {
                    row = result;
                    break;
                }
            }
            if (row == null)
            {
                // Every cell starts as "", so a column that no reply fills reads as empty text
                // rather than null.
                row = new string[8];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = "";
                }
                row[(int)eResultIdx.eIP] = ip;
                resultList.Add(row);
            }

            foreach (SNMP_Struct varbind in varbinds)
            {
                // A NULL value leaves the column as it was, so it cannot blank a value that an
                // earlier reply from the same address supplied.
                if (varbind.Value == null)
                {
                    continue;
                }
                switch (varbind.ObjID)
                {
                    case OidSysName:
                        row[(int)eResultIdx.eName] = varbind.Value;
                        break;
                    case OidIfPhysAddress:
                        row[(int)eResultIdx.eMAC] = varbind.Value;
                        break;
                    case OidSysDescr:
                        row[(int)eResultIdx.eType] = varbind.Value;
                        break;
                }
            }

            // Values are stored before the error status is checked, so a reply that reports an
            // error still contributes whatever varbinds it carried.
            if (header.ErrorStatus != 0)
            {
                logger.Warning("SATOGLFinder, {0} answered with error status {1} at index {2}", ip, header.ErrorStatus, header.ErrorIdx);
            }
        }

        /// <summary>
        /// Describes a GetRequest as one SNMP_Struct per OID asked for.
        /// </summary>
        private static SNMP_Struct[] MakeRequest(byte requestId, string[] oids)
        {
            // Every entry carries the same header; EncodeRequest reads the header from entry 0
            // only and takes just the OID from the rest.
            SNMP_Struct[] request = new SNMP_Struct[oids.Length];
            for (int i = 0; i < oids.Length; i++)
            {
                request[i].Version = SnmpVersion1;
                request[i].Community = Community;
                request[i].PDUtype = PduGetRequest;
                request[i].RequestId = requestId;
                request[i].ObjID = oids[i];
                request[i].Value = null;
            }
            return request;
        }

        /// <summary>
        /// Encodes a message whose header is that of the first entry and whose varbinds are the
        /// OIDs of all entries, each with a NULL value.
        /// </summary>
        private static byte[] EncodeRequest(SNMP_Struct[] request)
        {
            // The message is built from the inside out because each TLV needs its content length
            // before it can write its own bytes.
            List<byte> varbindList = new List<byte>();
            foreach (SNMP_Struct entry in request)
            {
                List<byte> varbind = new List<byte>();
                WriteTlv(varbind, TagOid, EncodeOid(entry.ObjID));
                WriteTlv(varbind, TagNull, new List<byte>());
                WriteTlv(varbindList, TagSequence, varbind);
            }

            // This needs a non-empty request; RequestedOids always passes three entries.
            SNMP_Struct first = request[0];
            List<byte> pdu = new List<byte>();
            WriteTlv(pdu, TagInteger, EncodeInteger(first.RequestId));
            WriteTlv(pdu, TagInteger, EncodeInteger(first.ErrorStatus));
            WriteTlv(pdu, TagInteger, EncodeInteger(first.ErrorIdx));
            WriteTlv(pdu, TagSequence, varbindList);

            List<byte> message = new List<byte>();
            WriteTlv(message, TagInteger, EncodeInteger(first.Version));
            // The community is sent as ASCII text inside an OCTET STRING.
            WriteTlv(message, TagOctetString, new List<byte>(Encoding.ASCII.GetBytes(first.Community)));
            WriteTlv(message, first.PDUtype, pdu);

            List<byte> output = new List<byte>();
            WriteTlv(output, TagSequence, message);
            return output.ToArray();
        }

        /// <summary>
        /// Decodes a v1 message into its header and one SNMP_Struct per varbind (Value null for
        /// NULL). False when the datagram is not such a message.
        /// </summary>
        private static bool ParseMessage(byte[] data, int count, out SNMP_Struct header, List<SNMP_Struct> varbinds)
        {
            header = new SNMP_Struct();
            int pos = 0;
            byte tag;
            int start, length;
            long number;

            // The outer SEQUENCE must fit within the count bytes received. Trailing bytes after it
            // are not read.
            if (!ReadTlv(data, ref pos, count, out tag, out start, out length) || tag != TagSequence)
            {
                return false;
            }
            // From here on, each ReadTlv is bounded by the enclosing element's end, so a child
            // claiming more bytes than its parent holds fails the parse.
            int end = start + length;
            pos = start;

            if (!ReadTlv(data, ref pos, end, out tag, out start, out length) || tag != TagInteger
                || !ReadInteger(data, start, length, out number) || number != SnmpVersion1)
            {
                return false;
            }
            header.Version = (byte)number;

            if (!ReadTlv(data, ref pos, end, out tag, out start, out length) || tag != TagOctetString)
            {
                return false;
            }
            header.Community = Encoding.ASCII.GetString(data, start, length);

            // The mask accepts any context-specific constructed tag from 0xA0 to 0xBF. HandleReply
            // then checks for GetResponse specifically.
            if (!ReadTlv(data, ref pos, end, out tag, out start, out length) || (tag & 0xE0) != 0xA0)
            {
                return false;
            }
            header.PDUtype = tag;
            end = start + length;
            pos = start;

            // Request id, error status and error index must each be 0..255, because the header
            // stores them as bytes.
            long[] fields = new long[3];
            for (int i = 0; i < fields.Length; i++)
            {
                if (!ReadTlv(data, ref pos, end, out tag, out start, out length) || tag != TagInteger
                    || !ReadInteger(data, start, length, out fields[i]) || fields[i] < 0 || fields[i] > 255)
                {
                    return false;
                }
            }
            header.RequestId = (byte)fields[0];
            header.ErrorStatus = (byte)fields[1];
            header.ErrorIdx = (byte)fields[2];

            if (!ReadTlv(data, ref pos, end, out tag, out start, out length) || tag != TagSequence)
            {
                return false;
            }
            end = start + length;
            pos = start;

            // The loop stops only at the exact end of the varbind list. Any malformed varbind
            // rejects the whole message, and none of its values are used.
            while (pos < end)
            {
                if (!ReadTlv(data, ref pos, end, out tag, out start, out length) || tag != TagSequence)
                {
                    return false;
                }
                int varbindEnd = start + length;
                int inner = start;

                // Each varbind starts from the header's fields, then takes its own ObjID and
                // Value.
                SNMP_Struct varbind = header;
                if (!ReadTlv(data, ref inner, varbindEnd, out tag, out start, out length) || tag != TagOid)
                {
                    return false;
                }
                varbind.ObjID = ReadOid(data, start, length);

                // The value may carry any tag; ValueText decides how to render it.
                if (!ReadTlv(data, ref inner, varbindEnd, out tag, out start, out length))
                {
                    return false;
                }
                varbind.Value = ValueText(varbind.ObjID, tag, data, start, length);
                varbinds.Add(varbind);
            }
            return true;
        }

        /// <summary>
        /// Text of one varbind value: null for NULL, the MAC form for ifPhysAddress, numbers in
        /// decimal.
        /// </summary>
        private static string ValueText(string oid, byte tag, byte[] data, int start, int length)
        {
            long number;
            switch (tag)
            {
                case TagNull:
                    return null;
                case TagOctetString:
                    // ifPhysAddress is raw bytes, so it is rendered in MAC form instead of being
                    // decoded as text.
                    if (oid == OidIfPhysAddress)
                    {
                        return FormatMac(data, start, length);
                    }
                    // Trailing NUL characters are trimmed, because some agents pad their strings
                    // with them.
                    return Encoding.UTF8.GetString(data, start, length).TrimEnd('\0');
                case TagInteger:
                    return ReadInteger(data, start, length, out number) ? number.ToString() : "";
                default:
                    // An unknown tag yields "" rather than null, so it does overwrite the column
                    // in HandleReply.
                    return "";
            }
        }

        /// <summary>
        /// Bytes as upper-case hex pairs joined by ':'.
        /// </summary>
        private static string FormatMac(byte[] data, int start, int length)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                if (i > 0)
                {
                    text.Append(':');
                }
                // For example, the bytes 00 1A 2B become "00:1A:2B". Zero bytes give "".
                text.Append(data[start + i].ToString("X2"));
            }
            return text.ToString();
        }

        /// <summary>
        /// Appends tag, length and content; a request's parts are all shorter than 128 bytes.
        /// </summary>
        private static void WriteTlv(List<byte> output, byte tag, List<byte> content)
        {
            output.Add(tag);
            // This writes a short-form length of one byte, which holds the count only while the
            // content is under 128 bytes.
            output.Add((byte)content.Count);
            output.AddRange(content);
        }

        /// <summary>
        /// Shortest two's complement bytes of an INTEGER, most significant first.
        /// </summary>
        private static List<byte> EncodeInteger(int value)
        {
            List<byte> bytes = new List<byte>();
            do
            {
                // The low byte is inserted at the front each pass, so the most significant byte
                // ends up first.
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!((value == 0 && (bytes[0] & 0x80) == 0) || (value == -1 && (bytes[0] & 0x80) != 0)));
            return bytes;
        }

        /// <summary>
        /// Content bytes of a dotted OID.
        /// </summary>
        private static List<byte> EncodeOid(string oid)
        {
            string[] parts = oid.Split('.');
            if (parts.Length < 2)
            {
                throw new ArgumentException("bad OID " + oid);
            }
            List<byte> bytes = new List<byte>();
            // BER packs the first two arcs into one number: 1.3 becomes 1*40+3 = 43 (0x2B).
            AddBase128(bytes, uint.Parse(parts[0]) * 40 + uint.Parse(parts[1]));
            for (int i = 2; i < parts.Length; i++)
            {
                AddBase128(bytes, uint.Parse(parts[i]));
            }
            return bytes;
        }

        /// <summary>
        /// Writes value as base-128 digits, most significant first, with the high bit set on all
        /// but the last. For example, 840 becomes 86 48.
        /// </summary>
        private static void AddBase128(List<byte> output, uint value)
        {
            int at = output.Count;
            output.Add((byte)(value & 0x7F));
            for (value >>= 7; value != 0; value >>= 7)
            {
                // Inserting at the start position keeps the higher groups ahead of the low group
                // added first.
                output.Insert(at, (byte)(0x80 | (value & 0x7F)));
            }
        }

        /// <summary>
        /// Reads the tag and length at pos and moves pos past the content. False when they do
        /// not fit before end.
        /// </summary>
        private static bool ReadTlv(byte[] data, ref int pos, int end, out byte tag, out int start, out int length)
        {
            tag = 0;
            start = 0;
            length = 0;
            // A tag byte and at least one length byte must fit before end.
            if (pos + 2 > end)
            {
                return false;
            }
            tag = data[pos++];
            int first = data[pos++];
            if (first < 0x80)
            {
                length = first;
            }
            else
            {
                int lengthBytes = first & 0x7F;
                // Long-form lengths of 1 to 3 bytes are accepted. 0x80 (indefinite length) is
                // rejected. For example, 81 C8 gives a length of 200.
                if (lengthBytes == 0 || lengthBytes > 3 || pos + lengthBytes > end)
                {
                    return false;
                }
                for (int i = 0; i < lengthBytes; i++)
                {
                    length = (length << 8) | data[pos++];
                }
            }
            // The content must fit before end. On success, pos points past the content, ready for
            // the next sibling.
            if (length > end - pos)
            {
                return false;
            }
            start = pos;
            pos += length;
            return true;
        }

        /// <summary>
        /// Signed INTEGER content of up to 8 bytes.
        /// </summary>
        private static bool ReadInteger(byte[] data, int start, int length, out long value)
        {
            value = 0;
            if (length < 1 || length > 8)
            {
                return false;
            }
            // The sbyte cast sign-extends the first byte: FF 00 reads as -256, while 00 FF reads
            // as 255.
            value = (sbyte)data[start];
            for (int i = 1; i < length; i++)
            {
                value = (value << 8) | data[start + i];
            }
            return true;
        }

        /// <summary>
        /// Dotted text of OID content bytes.
        /// </summary>
        private static string ReadOid(byte[] data, int start, int length)
        {
            StringBuilder text = new StringBuilder();
            ulong arc = 0;
            bool first = true;
            for (int i = start; i < start + length; i++)
            {
                // Base-128 digits are accumulated until a byte without the continuation bit
                // completes the arc.
                arc = (arc << 7) | (uint)(data[i] & 0x7F);
                if ((data[i] & 0x80) != 0)
                {
                    continue;
                }
                if (first)
                {
                    // The first encoded arc holds the top two arcs. Below 80, the top arc is
                    // arc/40, so 43 gives "1.3". From 80 up, the top arc is 2 and the remainder is
                    // the second arc.
                    ulong top = arc < 80 ? arc / 40 : 2;
                    text.Append(top).Append('.').Append(arc - top * 40);
                    first = false;
                }
                else
                {
                    text.Append('.').Append(arc);
                }
                arc = 0;
            }
            return text.ToString();
        }
    }
}
