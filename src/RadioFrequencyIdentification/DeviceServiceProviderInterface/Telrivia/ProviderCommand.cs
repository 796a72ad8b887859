/*
 * Lists the provider commands with explicit numbers, so serialized values stay the same if members
 * are reordered.
 */
using System;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
    /// <summary>
    /// Serializable lets these values pass through binary serialization.
    /// </summary>
    [Serializable]
    public enum ProviderCommand
    {
        GetFirmwareCommand = 0,
        GetTagDataCommand = 1,
        GetPrinterStatus = 2,
        GetModuleStatus = 3,
        UpgradeFirwareVersion_SendEOT = 4,
        UpgradeFirwareVersion_SendFirmwareContent = 5,
        Reboot = 6,
        GetCurrentPrintTemplateName = 7,
        SetCurrentPrintTemplateName = 8,
        GetAllPrintTemplateNames = 9,
        GetPrintTemplate = 10,
        GetAllPrintTemplates = 11,
        RemovePrintTemplate = 12,
        AddPrintTemplate = 13,
        GetSupportedAirProtocol = 14,
        GetCurrentAirProtocol = 15,
        SetCurrentAirProtocol = 16,
        Unknown = 17
    }
}
