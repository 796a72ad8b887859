// Stand-in for the RFID host server's device service provider interface (DSPI): the abstract
// provider and device proxy with the members the provider overrides, and plain data holders.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.SensorServices.Rfid.Dspi
{
    public abstract class DeviceProvider
    {
        public abstract event EventHandler<DiscoveryEventArgs> DiscoveryEvent;
        public abstract event EventHandler<NotificationEventArgs> ProviderNotificationEvent;
        public abstract void Init(RfidProviderContext providerContext, string providerName, PropertyProfile providerInitParameters);
        public abstract PhysicalDeviceProxy GetDevice(ConnectionInformation connectionInformation);
        public abstract void SetProviderProperty(EntityProperty property);
        public abstract void StartDiscovery();
        public abstract void StopDiscovery();
        public abstract void TriggerDiscovery();
        public abstract void Shutdown();
    }

    public abstract class PhysicalDeviceProxy
    {
        public abstract event EventHandler<ResponseEventArgs> CmdResponseEvent;
        public abstract event EventHandler<NotificationEventArgs> DeviceNotificationEvent;
        public abstract DeviceInformation DeviceInformation { get; }
        public abstract void SetupConnection(AuthenticationInformation authenticationInfo);
        public abstract void Close();
        public abstract bool IsConnectionAlive();
        public abstract void SendMessage(Command command);
        public abstract void SendMessage(string sourceName, Command command);
        public abstract Collection<string> GetPropertyGroupNames();
        public abstract Dictionary<PropertyKey, RfidDevicePropertyMetadata> GetPropertyMetadata(string propertyGroupName);
        public abstract Collection<DeviceCapability> GetDeviceCapabilities();
        public abstract Dictionary<string, PropertyProfile> GetSources();
        public abstract FirmwareComparisonInformation CheckFirmwareCompatibility(string firmwareLocation);
        public abstract void Reboot();
    }

    public class RfidProviderContext
    {
        public RfidProviderContext(ILogger logger)
        {
            Logger = logger;
            ContextObjects = new Dictionary<string, object>();
        }

        public ILogger Logger { get; private set; }
        public Dictionary<string, object> ContextObjects { get; private set; }
    }

    public class AuthenticationInformation
    {
    }

    public abstract class TransportSettings
    {
    }

    public class TcpTransportSettings : TransportSettings
    {
        public TcpTransportSettings(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }

        public override string ToString()
        {
            return "TCP " + Host + ":" + Port;
        }
    }

    public class ConnectionInformation
    {
        public ConnectionInformation(string providerName, TransportSettings transportSettings)
        {
            ProviderName = providerName;
            TransportSettings = transportSettings;
        }

        public string ProviderName { get; private set; }
        public TransportSettings TransportSettings { get; private set; }

        public override string ToString()
        {
            return ProviderName + " " + TransportSettings;
        }
    }

    public class DeviceInformation
    {
        public DeviceInformation(string deviceId, ConnectionInformation connectionInformation, AuthenticationInformation authenticationInformation)
        {
            DeviceId = deviceId;
            ConnectionInformation = connectionInformation;
            AuthenticationInformation = authenticationInformation;
        }

        public string DeviceId { get; private set; }
        public ConnectionInformation ConnectionInformation { get; private set; }
        public AuthenticationInformation AuthenticationInformation { get; private set; }
    }

    public class ProviderInformation
    {
        public ProviderInformation(string id, string description, string version, string vendor)
        {
            Id = id;
            Description = description;
            Version = version;
            Vendor = vendor;
        }

        public string Id { get; private set; }
        public string Description { get; private set; }
        public string Version { get; private set; }
        public string Vendor { get; private set; }
    }

    public class ProviderMetadata
    {
        public ProviderMetadata(ProviderInformation providerInformation, Collection<DeviceCapability> capabilities,
            Dictionary<PropertyKey, RfidProviderPropertyMetadata> providerPropertyMetadata,
            Dictionary<string, string> vendorExtensionsEntityMetadata, Collection<string> devicePropertyGroups)
        {
            ProviderInformation = providerInformation;
            Capabilities = capabilities;
            ProviderPropertyMetadata = providerPropertyMetadata;
            VendorExtensionsEntityMetadata = vendorExtensionsEntityMetadata;
            DevicePropertyGroups = devicePropertyGroups;
        }

        public ProviderInformation ProviderInformation { get; private set; }
        public Collection<DeviceCapability> Capabilities { get; private set; }
        public Dictionary<PropertyKey, RfidProviderPropertyMetadata> ProviderPropertyMetadata { get; private set; }
        public Dictionary<string, string> VendorExtensionsEntityMetadata { get; private set; }
        public Collection<string> DevicePropertyGroups { get; private set; }
    }

    public enum PropertyTargets
    {
        ProvidersAll
    }

    public class RfidProviderPropertyMetadata
    {
        public RfidProviderPropertyMetadata(Type type, string description, object defaultValue, bool isWritable)
        {
            Type = type;
            Description = description;
            DefaultValue = defaultValue;
            IsWritable = isWritable;
        }

        public Type Type { get; private set; }
        public string Description { get; private set; }
        public object DefaultValue { get; private set; }
        public bool IsWritable { get; private set; }
    }

    public class RfidDevicePropertyMetadata
    {
        public RfidDevicePropertyMetadata(Type type, string description, PropertyTargets targets, object defaultValue,
            bool isWritable, bool isMandatory, bool requiresReboot, bool isReadOnlyWhenConnected)
            : this(type, description, targets, defaultValue, isWritable, isMandatory, requiresReboot, isReadOnlyWhenConnected, 0, 0)
        {
        }

        public RfidDevicePropertyMetadata(Type type, string description, PropertyTargets targets, object defaultValue,
            bool isWritable, bool isMandatory, bool requiresReboot, bool isReadOnlyWhenConnected, int minValue, int maxValue)
        {
            Type = type;
            Description = description;
            Targets = targets;
            DefaultValue = defaultValue;
            IsWritable = isWritable;
            IsMandatory = isMandatory;
            RequiresReboot = requiresReboot;
            IsReadOnlyWhenConnected = isReadOnlyWhenConnected;
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public Type Type { get; private set; }
        public string Description { get; private set; }
        public PropertyTargets Targets { get; private set; }
        public object DefaultValue { get; private set; }
        public bool IsWritable { get; private set; }
        public bool IsMandatory { get; private set; }
        public bool RequiresReboot { get; private set; }
        public bool IsReadOnlyWhenConnected { get; private set; }
        public int MinValue { get; private set; }
        public int MaxValue { get; private set; }
    }

    public enum DeviceCapability
    {
        ApplyPropertyProfile,
        AutoDiscovery,
        AddPrintTemplate,
        GetCurrentPrintTemplateName,
        SetCurrentPrintTemplateName,
        GetAllPrintTemplateNames,
        GetPrintTemplate,
        GetAllPrintTemplates,
        GetStandardizedPrintTemplate,
        RemovePrintTemplate,
        GetProperty,
        GetTagData,
        PrintTag,
        SetProperty,
        TagPrintedNotificationEvent,
        VendorDefinedCommands,
        WriteTagData,
        FirmwareUpgrade,
        FirmwareUpgradeProgress,
        FirmwareCompatibilityCheck
    }

    public enum FirmwareComparisonInformation
    {
        NewerVersion
    }

    public enum SourceType
    {
        Printer
    }

    public class DiscoveryEventArgs : EventArgs
    {
        public DiscoveryEventArgs(DeviceInformation deviceInformation, PropertyProfile propertyProfile)
        {
            DeviceInformation = deviceInformation;
            PropertyProfile = propertyProfile;
        }

        public DeviceInformation DeviceInformation { get; private set; }
        public PropertyProfile PropertyProfile { get; private set; }
    }

    /// <summary>
    /// An event from a device: a TagReadEvent, TagPrintedEvent or FirmwareUpgradeProgressEvent.
    /// </summary>
    public class Notification
    {
        public Notification(object deviceEvent)
        {
            Event = deviceEvent;
        }

        public object Event { get; private set; }
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(Notification notification)
        {
            Notification = notification;
        }

        public Notification Notification { get; private set; }
    }

    public class ResponseEventArgs : EventArgs
    {
        public ResponseEventArgs(Command command)
            : this(command, null)
        {
        }

        public ResponseEventArgs(Command command, CommandError commandError)
        {
            Command = command;
            CommandError = commandError;
        }

        public Command Command { get; private set; }
        public CommandError CommandError { get; private set; }
    }

    public class RfidProviderException : Exception
    {
        public RfidProviderException(string message)
            : base(message)
        {
        }

        public RfidProviderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The message is formatted with args where there are any.
        /// </summary>
        public RfidProviderException(string message, string errorCode, object[] args)
            : base(args == null ? message : string.Format(message, args))
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; private set; }
    }

    public class ConnectionFailedException : RfidProviderException
    {
        public ConnectionFailedException(string message)
            : base(message)
        {
        }

        public ConnectionFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class ConnectionDownException : RfidProviderException
    {
        public ConnectionDownException()
            : base("The connection to the device is down")
        {
        }
    }
}
