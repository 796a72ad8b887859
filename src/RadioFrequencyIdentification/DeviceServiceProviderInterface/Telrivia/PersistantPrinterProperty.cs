/*
 * Serializable record of a printer's current template number and name, with an empty default name.
 */
using System;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{

    [Serializable]
    public class PersistantPrinterProperty
    {
        public int currentTemplateNo;
        public string currentTemplate = "";

    }
}
