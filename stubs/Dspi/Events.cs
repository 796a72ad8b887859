// Stand-in for the RFID host server's event types: plain data holders.
using System;
using System.IO.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Management;

namespace Microsoft.SensorServices.Rfid
{
    /// <summary>
    /// A tag seen by a device.
    /// </summary>
    public class TagReadEvent
    {
        public TagReadEvent(byte[] tagId, string tagType, byte[] tagData, string source, DateTime time,
            VendorSpecificInformation vendorSpecificData, TagDataSelector selector)
        {
            TagId = tagId;
            TagType = tagType;
            TagData = tagData;
            Source = source;
            Time = time;
            VendorSpecificData = vendorSpecificData;
            Selector = selector;
        }

        public byte[] TagId { get; private set; }
        public string TagType { get; private set; }
        public byte[] TagData { get; private set; }
        public string Source { get; private set; }
        public DateTime Time { get; private set; }
        public VendorSpecificInformation VendorSpecificData { get; private set; }
        public TagDataSelector Selector { get; private set; }
    }

    /// <summary>
    /// A label printed with its tag.
    /// </summary>
    public class TagPrintedEvent
    {
        public TagPrintedEvent(byte[] tagId, byte[] tagData, string source, DateTime time, VendorSpecificInformation vendorSpecificData)
        {
            TagId = tagId;
            TagData = tagData;
            Source = source;
            Time = time;
            VendorSpecificData = vendorSpecificData;
        }

        public byte[] TagId { get; private set; }
        public byte[] TagData { get; private set; }
        public string Source { get; private set; }
        public DateTime Time { get; private set; }
        public VendorSpecificInformation VendorSpecificData { get; private set; }
    }

    /// <summary>
    /// Progress of a firmware upgrade, PercentComplete from 0 to 1.
    /// </summary>
    public class FirmwareUpgradeProgressEvent
    {
        public FirmwareUpgradeProgressEvent(EventLevel level, string description, float percentComplete)
        {
            Level = level;
            Description = description;
            PercentComplete = percentComplete;
        }

        public EventLevel Level { get; private set; }
        public string Description { get; private set; }
        public float PercentComplete { get; private set; }
    }
}
