/*
 * Defines an index enum for result fields and a sequential-layout struct whose strings are
 * fixed-size inline buffers, so SNMP-style fields can be marshaled to native memory.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia;

namespace IxneVik
{
    public enum eResultIdx : int
    {
        eIP = 0,
        eName = 1,
        eMAC = 2,
        eType = 3,
        eStatus = 4,
        eMode = 5,
        eNICType = 6,
        eSignalStrength = 7
    };

    /// <summary>
    /// Sequential layout keeps the fields in declared order. Each ByValTStr string is embedded as a
    /// fixed 32-character buffer, and longer values are truncated when marshaled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct SNMP_Struct
    {
        public byte Version;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Community;
        public byte PDUtype;
        public byte RequestId;
        public byte ErrorStatus;
        public byte ErrorIdx;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string ObjID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Value;
    }
}
