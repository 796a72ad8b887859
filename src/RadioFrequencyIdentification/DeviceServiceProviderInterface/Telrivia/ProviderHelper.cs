/*
 * Gathers conversion helpers: hex and radix string conversions, 1-based substring replacement,
 * Base64-wrapped BinaryFormatter round trips, and string-to-byte encoding with a fixed code page.
 * It also wraps two network probes, an ARP lookup through a native call and an ICMP ping with a
 * short timeout. BaseCommand uses the ping to decide whether a printer is reachable before sending
 * anything. Instance methods are reached through one lazily created shared instance; the rest are
 * static.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    public class ProviderHelper
    {
        /// <summary>
        /// Shared instance returned by getInstance; stays null until the first call.
        /// </summary>
        private static ProviderHelper helper;

        /// <summary>
        /// Native ARP request used by GetMacAddress; PhyAddrLen passes the buffer size in and the
        /// number of address bytes written out.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(int DestIP, int SrcIP, [Out] byte[] pMacAddr, ref int PhyAddrLen);                

        private ProviderHelper()
        {
        }

        /// <summary>
        /// get instance of the object
        /// </summary>
        public static ProviderHelper getInstance()
        {
            // The first call builds the instance and every later call returns that same object.
            if (helper == null)
            {
                helper = new ProviderHelper();
            }
            return helper;
        }

        /// <summary>
        /// change byte[] to string
        /// </summary>
        internal String GetHexStrFromBytes(Byte[] bytes)
        {
            // Writes each byte as its high nibble, then its low nibble, each as one lowercase hex
            // digit, so {0x0A, 0xFF} becomes "0aff" and an empty array gives an empty string.
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.AppendFormat("{0:x}", (bytes[i]) >> 4);
                builder.AppendFormat("{0:x}", (bytes[i]) & 15);
            }
            return builder.ToString();
        }
        /// <summary>
        /// change byte[] to uint
        /// </summary>
        internal uint GetIntFromBytes(Byte[] bytes)
        {
            uint tmp = bytes[0];
            for (int i = 1; i < bytes.Length; i++)
            {
                tmp = tmp << 4;
                tmp += bytes[i];
            }

            return tmp;
        }
        /// <summary>
        /// change byte[] to string, for logging
        /// </summary>
        internal string GetLoggingHexStrFromBytes(byte[] bytes)
        {
            // Same nibble order as GetHexStrFromBytes but each byte is bracketed, so {0x0A, 0xFF}
            // becomes "[0a][ff]".
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++ )
            {
                builder.Append("[");
                builder.AppendFormat("{0:x}", bytes[i] >> 4);
                builder.AppendFormat("{0:x}", bytes[i] & 15);
                builder.Append("]");
            }
            return builder.ToString();
        }
        
        /// <summary>
        /// update binary description for serializable object
        /// </summary>
        public static string GetBinaryString(object obj)
        {
            // The object graph must be serializable, as PersistantPrinterProperty is; the Base64
            // text produced is the form GetObjectFromBinaryString reads back.
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            //serialize the object
            formatter.Serialize(stream, obj);
            //change byte array into base64-string
            return Convert.ToBase64String(stream.ToArray());
        }

        /// <summary>
        /// deserialize object from binary object
        /// </summary>
        public static object GetObjectFromBinaryString(string binStr)
        {
            // Throws FormatException on text that is not Base64 and SerializationException on
            // bytes that are not a BinaryFormatter stream.
            //change base64-string into memory stream
            MemoryStream ms = new MemoryStream(Convert.FromBase64String(binStr));
            //create binary formatter
            BinaryFormatter bf = new BinaryFormatter();
            //deserialize object
            return bf.Deserialize(ms);
        }

        /// <summary>
        /// hex decode
        /// </summary>
        public static Byte[] HexDecode(string input)
        {
            // Null in gives null out; an odd length gets a leading '0', so "ABC" is read as "0ABC"
            // and yields {0x0A, 0xBC}; a non-hex pair makes Byte.Parse throw FormatException.
            if (input == null)
                return null;

            if (input.Length % 2 != 0)
            {
                input = "0" + input;
            }
            Byte[] bytes = new Byte[input.Length / 2];
            for(int i =0;i<input.Length;i+=2)
            {
                string temp = input.Substring(i,2);
                bytes[i/2] = Byte.Parse(temp,System.Globalization.NumberStyles.HexNumber);
            }
            return bytes;
        }
        /// <summary>
        /// transform number of specific base to number of 10 base
        /// </summary>
        public static int BaseToDecimal(string sBase, int numbase)
        {
            //calculate hexadecimal letter
            char[] hexVal = new Char[] { 'A', 'B', 'C', 'D', 'E', 'F' };
            int[] TenVal = new int[] { 10, 11, 12, 13, 14, 15 };

            int b10 = 0;
            int radix;
            int intNum = 1;
            string hexadecimal = "";
            // With numbase 10 or less the letter lookup string stays empty, so letter digits are
            // only accepted for bases above 10.
            if (numbase > 10)
            {
                for (int i = 0; i < hexVal.Length; i++)
                {
                    hexadecimal += hexVal.GetValue(i).ToString();
                }
            }
            // Digits are read right to left with a running place value: for "1F" in base 16, F
            // maps through the letter list to 15 and 1 is weighted 16, giving 31. Only uppercase
            // A–F are matched as letters.
            for (int i = sBase.Length - 1; i >= 0; i--)
            {
                string currentC = sBase[i].ToString();
                if (currentC.IndexOfAny(hexVal) >= 0)
                {
                    radix = TenVal[hexadecimal.IndexOf(sBase[i])];
                }
                else
                {
                    radix = sBase[i] - '0';
                }
                b10 = b10 + radix * intNum;
                intNum = intNum * numbase;
            }
            return b10;
        }

        /// <summary>
        /// transform number of 10 base to number of some base
        /// </summary>
        public static string DecimalToBase(int iDec, int numbase)
        {
            char[] hexVal = new Char[] { 'A', 'B', 'C', 'D', 'E', 'F' };
            string hexadecimal = "";
            // Remainders fill a 32-slot array from the end backwards; 32 slots hold any positive
            // int in base 2 or higher.
            int[] num = new int[32];
            int i = 32;
            int remainder;
            while (iDec > 0)
            {
                remainder = iDec % numbase;
                num[--i] = remainder;
                iDec /= numbase;
            }
            // All slots are converted, leading zeros included, and TrimStart removes them
            // afterwards. Values 10–15 map to A–F through num % 10. For 255 in base 16 the last
            // two slots hold 15 and 15, giving "FF". Zero or a negative input leaves all slots 0
            // and returns an empty string.
            for (int j = 0; j < num.Length; j++)
            {
                if (num[j] >= 10)
                {
                    hexadecimal = hexadecimal + hexVal[num[j] % 10];
                }
                else
                {
                    hexadecimal = hexadecimal + num[j];
                }
            }
            hexadecimal = hexadecimal.TrimStart(new char[] { '0' });
            return hexadecimal;
        }

        /// <summary>
        /// Positions are 1-based and inclusive: "ABCDEFG" with start 3, end 5 and replacement "7"
        /// drops "CDE", pads the replacement to "007" and returns "AB007FG". PadLeft never
        /// truncates, so a longer replacement makes the result longer.
        /// </summary>
        public static string ReplaceString(string source, long startPos, long endPos, string replaceString)
        {
            string oldString = source.Substring((int)(startPos - 1), (int)(endPos - startPos) + 1);
            string resultFront = "";
            string resultTail = "";
            if (startPos > 1)
            {
                resultFront = source.Substring(0, (int)startPos - 1);
            }
            if (endPos < source.Length)
            {
                resultTail = source.Substring((int)endPos);
            }
            replaceString = replaceString.PadLeft(oldString.Length, '0');
            string result = resultFront + replaceString + resultTail;
            return result;
        }

        /// <summary>
        /// Encodes with the shared enc code page; characters it cannot represent are replaced by
        /// that encoding's fallback character.
        /// </summary>
        public static byte[] GetBytes(string command)
        {
            return enc.GetBytes(command); 
        }

        /// <summary>
        /// Returns the six ARP reply bytes as BitConverter.ToString formats them, hyphen-separated
        /// uppercase hex pairs; an unparsable address or any exception yields an empty string.
        /// </summary>
        public string GetMacAddress(string ipAddress)
        {
            string sMacAddress;
            try
            {
                System.Net.IPAddress address = IPAddress.Parse(ipAddress);
                byte[] mac = new byte[6];
                int length = mac.Length;
                SendARP((int)address.Address, 0, mac, ref length);
                sMacAddress = BitConverter.ToString(mac, 0, 6);
                return sMacAddress;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Only DestinationUnreachable and TimedOut count as unreachable; any other status returns
        /// true. Exceptions thrown by Ping.Send, such as PingException, propagate to the caller.
        /// </summary>
        public bool canPingIPAddress(string ipAddress)
        {
            bool canPing = true;
            PingReply reply;
            using (Ping ping = new Ping())
            {
                // Waits at most 120 ms for the echo reply.
                reply = ping.Send(ipAddress,120);
            }
            if (reply.Status == IPStatus.DestinationUnreachable ||
                   reply.Status == IPStatus.TimedOut)
            {
                canPing = false;
            }
            return canPing;
        }

        /// <summary>
        /// Shared encoding for GetBytes, fetched once by code page number when the class is first
        /// used; GetEncoding throws if that code page is unavailable on the platform.
        /// </summary>
        public static Encoding enc = System.Text.Encoding.GetEncoding(
                                        858);
    }
}
