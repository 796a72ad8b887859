using System;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// Firmware and hardware details of the printer's RFID module, all as text and empty by
    /// default.
    /// </summary>
    public class RfidModuleStatus
    {
        /// <summary>
        /// the firmware of the rfid module
        /// </summary>
        public string firmwareVersion = "";
        /// <summary>
        /// the hardware serial No of the current reader
        /// </summary>
        public string swSerialNo = "";

        /// <summary>
        /// Version of the FPGA.
        /// </summary>
        public string fpgaVersion = "";

        /// <summary>
        /// Version of the dsp.
        /// </summary>
        public string dspVersion = "";

        /// <summary>
        /// current output power of the reader
        /// </summary>
        public string outputPower = "";

        /// <summary>
        /// redundancy times of internally searching label
        /// </summary>
        public string internalRetry = "";
    }
}
