// Stand-in for the RFID host server's client API (commands, responses, properties, print
// templates): plain data holders with the members the provider calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace System.IO.SensorServices.Rfid.Client
{
    public abstract class Command
    {
        protected Command()
        {
            Id = Guid.NewGuid().ToString();
        }

        public string Id { get; private set; }

        public override string ToString()
        {
            return GetType().Name + " " + Id;
        }
    }

    public class ErrorCode
    {
        public static readonly ErrorCode UnknownError = new ErrorCode(1, "Unknown error");
        public static readonly ErrorCode FunctionUnsupported = new ErrorCode(2, "Function unsupported");
        public static readonly ErrorCode InvalidParameter = new ErrorCode(3, "Invalid parameter");
        public static readonly ErrorCode TimedOut = new ErrorCode(4, "Timed out");
        public static readonly ErrorCode ConnectionDown = new ErrorCode(5, "Connection down");
        public static readonly ErrorCode TagNotFound = new ErrorCode(6, "Tag not found");
        public static readonly ErrorCode TemplateNotFound = new ErrorCode(7, "Template not found");

        public ErrorCode(int value, string description)
        {
            Value = value;
            Description = description;
        }

        public int Value { get; private set; }
        public string Description { get; private set; }
    }

    public class CommandError
    {
        public CommandError(ErrorCode errorCode, string details, string messageId)
            : this(errorCode, details, messageId, null)
        {
        }

        public CommandError(ErrorCode errorCode, string details, string messageId, VendorSpecificInformation vendorSpecificInformation)
        {
            ErrorCode = errorCode;
            Details = details;
            MessageId = messageId;
            VendorSpecificInformation = vendorSpecificInformation;
        }

        public ErrorCode ErrorCode { get; private set; }
        public string Details { get; private set; }
        public string MessageId { get; private set; }
        public VendorSpecificInformation VendorSpecificInformation { get; private set; }
    }

    /// <summary>
    /// Property name within its group; equal when both names are equal.
    /// </summary>
    public class PropertyKey
    {
        public PropertyKey(string groupName, string propertyName)
        {
            GroupName = groupName;
            PropertyName = propertyName;
        }

        public string GroupName { get; private set; }
        public string PropertyName { get; private set; }

        public override bool Equals(object obj)
        {
            PropertyKey other = obj as PropertyKey;
            return other != null && other.GroupName == GroupName && other.PropertyName == PropertyName;
        }

        public override int GetHashCode()
        {
            return (GroupName + "\0" + PropertyName).GetHashCode();
        }

        public override string ToString()
        {
            return GroupName + "/" + PropertyName;
        }
    }

    public class EntityProperty
    {
        public EntityProperty(PropertyKey key, object propertyValue)
        {
            Key = key;
            PropertyValue = propertyValue;
        }

        public PropertyKey Key { get; private set; }
        public object PropertyValue { get; private set; }
    }

    public class PropertyProfile : Dictionary<PropertyKey, object>
    {
        public PropertyProfile()
            : this("")
        {
        }

        public PropertyProfile(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class VendorSpecificInformation : Dictionary<string, object>
    {
    }

    public class TagDataSelector
    {
        public bool IsId { get; set; }
        public bool IsData { get; set; }
        public bool IsTime { get; set; }
        public bool IsType { get; set; }
        public bool IsNumberingSystemIdentifier { get; set; }
    }

    // ---------------------------------------------------------------- tag commands

    public class GetTagDataCommand : Command
    {
        public GetTagDataResponse Response { get; set; }
    }

    public class GetTagDataResponse
    {
        private byte[] tagData;

        public GetTagDataResponse(byte[] tagData)
        {
            this.tagData = tagData;
        }

        public byte[] GetTagData()
        {
            return tagData;
        }
    }

    public class WriteTagDataCommand : Command
    {
        private byte[] tagData;

        public WriteTagDataCommand(byte[] tagData)
        {
            this.tagData = tagData;
        }

        public byte[] GetTagData()
        {
            return tagData;
        }
    }

    public class WriteIdCommand : Command
    {
    }

    public class GetTagsCommand : Command
    {
    }

    public class LockTagCommand : Command
    {
    }

    public class KillCommand : Command
    {
    }

    // ---------------------------------------------------------------- property commands

    public class GetPropertyCommand : Command
    {
        public GetPropertyCommand(PropertyKey propertyKey)
        {
            PropertyKey = propertyKey;
        }

        public PropertyKey PropertyKey { get; private set; }
        public GetPropertyResponse Response { get; set; }
    }

    public class GetPropertyResponse
    {
        public GetPropertyResponse(EntityProperty property)
        {
            Property = property;
        }

        public EntityProperty Property { get; private set; }
    }

    public class SetPropertyCommand : Command
    {
        public SetPropertyCommand(EntityProperty property)
        {
            Property = property;
        }

        public EntityProperty Property { get; private set; }
        public SetPropertyResponse Response { get; set; }
    }

    public class SetPropertyResponse
    {
    }

    public class ApplyPropertyProfileCommand : Command
    {
        public ApplyPropertyProfileCommand(PropertyProfile propertyProfile)
        {
            PropertyProfile = propertyProfile;
        }

        public PropertyProfile PropertyProfile { get; private set; }
        public ApplyPropertyProfileResponse Response { get; set; }
    }

    public class ApplyPropertyProfileResponse
    {
    }

    public class GetCurrentPropertyProfileCommand : Command
    {
        public GetCurrentPropertyProfileResponse Response { get; set; }
    }

    public class GetCurrentPropertyProfileResponse
    {
        public GetCurrentPropertyProfileResponse(PropertyProfile propertyProfile)
        {
            PropertyProfile = propertyProfile;
        }

        public PropertyProfile PropertyProfile { get; private set; }
    }

    // ---------------------------------------------------------------- vendor and firmware commands

    public class VendorDefinedCommand : Command
    {
        public VendorDefinedCommand(string name, VendorSpecificInformation vendorDefinedParameters)
        {
            Name = name;
            VendorDefinedParameters = vendorDefinedParameters;
        }

        public string Name { get; private set; }
        public VendorSpecificInformation VendorDefinedParameters { get; private set; }
        public VendorDefinedResponse Response { get; set; }
    }

    public class VendorDefinedResponse
    {
        public VendorDefinedResponse(string name, VendorSpecificInformation vendorDefinedReplies)
        {
            Name = name;
            VendorDefinedReplies = vendorDefinedReplies;
        }

        public string Name { get; private set; }
        public VendorSpecificInformation VendorDefinedReplies { get; set; }
    }

    public class UpgradeFirmwareCommand : Command
    {
        public UpgradeFirmwareCommand(string firmwareUpgradePath)
        {
            FirmwareUpgradePath = firmwareUpgradePath;
        }

        public string FirmwareUpgradePath { get; private set; }
        public UpgradeFirmwareResponse Response { get; set; }
    }

    public class UpgradeFirmwareResponse
    {
    }

    // ---------------------------------------------------------------- print template commands

    public class GetCurrentPrintTemplateNameCommand : Command
    {
        public GetCurrentPrintTemplateNameResponse Response { get; set; }
    }

    public class GetCurrentPrintTemplateNameResponse
    {
        public GetCurrentPrintTemplateNameResponse(string templateName)
        {
            TemplateName = templateName;
        }

        public string TemplateName { get; private set; }
    }

    public class SetCurrentPrintTemplateNameCommand : Command
    {
        public SetCurrentPrintTemplateNameCommand(string templateName)
        {
            TemplateName = templateName;
        }

        public string TemplateName { get; private set; }
        public SetCurrentPrintTemplateNameResponse Response { get; set; }
    }

    public class SetCurrentPrintTemplateNameResponse
    {
    }

    public class GetAllPrintTemplateNamesCommand : Command
    {
        public GetAllPrintTemplateNamesResponse Response { get; set; }
    }

    public class GetAllPrintTemplateNamesResponse
    {
        public GetAllPrintTemplateNamesResponse(Collection<string> templateNames)
        {
            TemplateNames = templateNames;
        }

        public Collection<string> TemplateNames { get; private set; }
    }

    public class GetPrintTemplateCommand : Command
    {
        public GetPrintTemplateCommand(string templateName)
        {
            TemplateName = templateName;
        }

        public string TemplateName { get; private set; }
        public GetPrintTemplateResponse Response { get; set; }
    }

    public class GetPrintTemplateResponse
    {
        private byte[] template;

        public GetPrintTemplateResponse(byte[] template)
        {
            this.template = template;
        }

        public byte[] GetTemplate()
        {
            return template;
        }
    }

    public class GetAllPrintTemplatesCommand : Command
    {
        public GetAllPrintTemplatesResponse Response { get; set; }
    }

    public class GetAllPrintTemplatesResponse
    {
        public GetAllPrintTemplatesResponse(Collection<byte[]> templates)
        {
            Templates = templates;
        }

        public Collection<byte[]> Templates { get; private set; }
    }

    public class RemovePrintTemplateCommand : Command
    {
        public RemovePrintTemplateCommand(string templateName)
        {
            TemplateName = templateName;
        }

        public string TemplateName { get; private set; }
        public RemovePrintTemplateResponse Response { get; set; }
    }

    public class RemovePrintTemplateResponse
    {
    }

    public class AddPrintTemplateCommand : Command
    {
        private byte[] template;

        public AddPrintTemplateCommand(byte[] template)
        {
            this.template = template;
        }

        public byte[] GetTemplate()
        {
            return template;
        }

        public AddPrintTemplateResponse Response { get; set; }
    }

    public class AddPrintTemplateResponse
    {
    }

    public class GetStandardizedPrintTemplateCommand : Command
    {
        public GetStandardizedPrintTemplateCommand(string templateName)
        {
            TemplateName = templateName;
        }

        public string TemplateName { get; private set; }
        public GetStandardizedPrintTemplateResponse Response { get; set; }
    }

    public class GetStandardizedPrintTemplateResponse
    {
        public GetStandardizedPrintTemplateResponse(Collection<PrintTemplateField> standardizedTemplate)
        {
            StandardizedTemplate = standardizedTemplate;
        }

        public Collection<PrintTemplateField> StandardizedTemplate { get; private set; }
    }

    // ---------------------------------------------------------------- printing

    public enum DataFormat
    {
        Alphanumeric
    }

    public enum FieldIncrementOption
    {
        None
    }

    public enum FieldIncrementFormat
    {
        Decimal,
        Hexadecimal
    }

    public class VariableDataDescription
    {
        public VariableDataDescription(DataFormat dataFormat, bool isVariable, int maxLength, Regex pattern)
        {
            DataFormat = dataFormat;
            IsVariable = isVariable;
            MaxLength = maxLength;
            Pattern = pattern;
        }

        public DataFormat DataFormat { get; private set; }
        public bool IsVariable { get; private set; }
        public int MaxLength { get; private set; }
        public Regex Pattern { get; private set; }
    }

    /// <summary>
    /// One field of a print template; the subclasses tell its kind.
    /// </summary>
    public abstract class PrintTemplateField
    {
        protected PrintTemplateField(string name, string description, VariableDataDescription dataDescription,
            FieldIncrementOption incrementOption, Collection<string> values, VendorSpecificInformation vendorSpecificInformation)
        {
            Name = name;
            Description = description;
            DataDescription = dataDescription;
            IncrementOption = incrementOption;
            Values = values;
            VendorSpecificInformation = vendorSpecificInformation;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public VariableDataDescription DataDescription { get; private set; }
        public FieldIncrementOption IncrementOption { get; private set; }
        public Collection<string> Values { get; private set; }
        public VendorSpecificInformation VendorSpecificInformation { get; private set; }
    }

    public class TextField : PrintTemplateField
    {
        public TextField(string name, string description, VariableDataDescription dataDescription, FieldIncrementOption incrementOption,
            Collection<string> values, float top, float left, long rotation, string font, long widthMultiplier, long heightMultiplier,
            long pitch, bool bold, bool italic, bool underline, bool reverse, bool outline, VendorSpecificInformation vendorSpecificInformation)
            : base(name, description, dataDescription, incrementOption, values, vendorSpecificInformation)
        {
            Top = top;
            Left = left;
            Rotation = rotation;
            WidthMultiplier = widthMultiplier;
            HeightMultiplier = heightMultiplier;
        }

        public float Top { get; private set; }
        public float Left { get; private set; }
        public long Rotation { get; private set; }
        public long WidthMultiplier { get; private set; }
        public long HeightMultiplier { get; private set; }
    }

    public class BarcodeField : PrintTemplateField
    {
        public BarcodeField(string name, string description, VariableDataDescription dataDescription, FieldIncrementOption incrementOption,
            Collection<string> values, float top, float left, long rotation, string symbology, int width, int height,
            VendorSpecificInformation vendorSpecificInformation)
            : base(name, description, dataDescription, incrementOption, values, vendorSpecificInformation)
        {
            Top = top;
            Left = left;
            Rotation = rotation;
        }

        public float Top { get; private set; }
        public float Left { get; private set; }
        public long Rotation { get; private set; }
    }

    public class RfidField : PrintTemplateField
    {
        public RfidField(string name, string description, VariableDataDescription dataDescription, FieldIncrementOption incrementOption,
            Collection<string> values, VendorSpecificInformation vendorSpecificInformation)
            : base(name, description, dataDescription, incrementOption, values, vendorSpecificInformation)
        {
        }
    }

    /// <summary>
    /// Data for one label: text and barcode values by field name, and the tag's id and data.
    /// </summary>
    public class PrintLabel
    {
        private byte[] tagId;
        private byte[] tagData;

        public PrintLabel(Dictionary<string, string> textFieldsAndBarcodes, byte[] tagId, byte[] tagData)
        {
            TextFieldsAndBarcodes = textFieldsAndBarcodes;
            this.tagId = tagId;
            this.tagData = tagData;
        }

        public Dictionary<string, string> TextFieldsAndBarcodes { get; private set; }

        public byte[] GetTagId()
        {
            return tagId;
        }

        public byte[] GetTagData()
        {
            return tagData;
        }
    }

    /// <summary>
    /// Steps the part of a field from StartPosition to EndPosition (1-based) by Increment per label.
    /// </summary>
    public class FieldIncrementInfo
    {
        public FieldIncrementInfo(long startPosition, long endPosition, long increment, FieldIncrementFormat incrementFormat)
        {
            StartPosition = startPosition;
            EndPosition = endPosition;
            Increment = increment;
            IncrementFormat = incrementFormat;
        }

        public long StartPosition { get; private set; }
        public long EndPosition { get; private set; }
        public long Increment { get; private set; }
        public FieldIncrementFormat IncrementFormat { get; private set; }
    }

    public class PrintTagCommand : Command
    {
        public PrintTagCommand(PrintLabel printLabel, int count, Dictionary<string, FieldIncrementInfo> fieldIncrements)
        {
            PrintLabel = printLabel;
            Count = count;
            FieldIncrements = fieldIncrements;
        }

        public PrintLabel PrintLabel { get; private set; }
        public int Count { get; private set; }
        public Dictionary<string, FieldIncrementInfo> FieldIncrements { get; private set; }
        public PrintTagResponse Response { get; set; }
    }

    public class PrintTagResponse
    {
    }
}
