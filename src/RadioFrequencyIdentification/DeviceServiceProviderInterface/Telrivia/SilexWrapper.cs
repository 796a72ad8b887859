/*
 * Calls three exports of a native library by loading it at run time and turning each export's
 * address into a managed delegate. Each public wrapper repeats the LoadLibrary and GetProcAddress
 * lookup on every call, then forwards its arguments unchanged. JCSearchResult describes a packed
 * record with fixed-size byte arrays for marshalling.
 */
using System;
using System.Runtime.InteropServices; //For Marshalling

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    class SilexWrapper
    {
        #region DLL Structures

        /// <summary>
        /// Pack = 1 removes padding, so one record is 6 + 4 + 4 + 32 + 16 = 62 bytes; the SizeConst
        /// values fix each array's marshalled length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct JCSearchResult
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] MacAddr; // Hardware Address
            public uint IPAddr1;        // IP address
            public uint IPAddr;        // IP address
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] PSName;      // PrintServer Name.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] PSType;      // PrintServer Type. (JCNA-10 or JCNA-10S)
        } ;
        #endregion

#region DLL Mehods
        [DllImport("JCCAPI32.DLL")]
        private static extern bool JCCStartupSocket();
        [DllImport("JCCAPI32.DLL")]
        private static extern bool JCCCleanupSocket();
        [DllImport("JCCAPI32.DLL")]
        private static extern int JCCSearchPServer(UInt16 iPort, IntPtr resultPrt, UInt32 iSearchMax);
        [DllImport("kernel32.dll")]
        internal static extern IntPtr LoadLibrary(String dllname);
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetProcAddress(IntPtr hModule, string procname);
        
        /// <summary>
        /// If the library or export lookup returns a zero pointer, GetDelegateForFunctionPointer
        /// throws instead of calling native code. The caller owns the memory behind resultPrt, and
        /// the native int result is returned unchanged.
        /// </summary>
        public static int SearchPrintServer(UInt16 iPort, IntPtr resultPrt, UInt32 iSearchMax)
        {
            IntPtr module = LoadLibrary("JCCAPI32.DLL");
            IntPtr procAddress = GetProcAddress(module, "JCCSearchPServer");
            SearchPrintServerDelegate function = (SearchPrintServerDelegate)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(SearchPrintServerDelegate));
            return function(iPort, resultPrt, iSearchMax);
        }
        /// <summary>
        /// Same load-and-bind steps as SearchPrintServer, returning the native bool.
        /// </summary>
        public static   bool StartupSocket()
        {
            IntPtr module = LoadLibrary("JCCAPI32.DLL");
            IntPtr procAddress = GetProcAddress(module, "JCCStartupSocket");
            StartupSocketDelegate function = (StartupSocketDelegate)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(StartupSocketDelegate));
            return function();
        }
        public static   bool CleanupSocket()
        {
            IntPtr module = LoadLibrary("JCCAPI32.DLL");
            IntPtr procAddress = GetProcAddress(module, "JCCCleanupSocket");
            CleanupSocketDelegate function = (CleanupSocketDelegate)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(CleanupSocketDelegate));
            return function();
        }
#endregion

#region Delegates
        /// <summary>
        /// These signatures decide how the resolved pointers are marshalled and called, so they
        /// must match the native exports' parameters and return types.
        /// </summary>
        private delegate bool StartupSocketDelegate();

        private delegate bool CleanupSocketDelegate();

        private delegate int SearchPrintServerDelegate(UInt16 iPort, IntPtr resultPrt, UInt32 iSearchMax);

        #endregion
    }
}
