// Stand-in for the ImController SDK's contracts (not this project's code): the display contract, the window
// message events, the messaging contract and the telemetry logger, with only the members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evritra.ImController.EventLogging;
using Evritra.ImController.EventLogging.Model;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Contracts.Display
{
    public class DisplayContractConstants
    {
        public static readonly DisplayContractConstants Get = new DisplayContractConstants();

        public readonly string ContractName = "ImController.Display";
        public readonly string ContractVersion = "1.0";
        public readonly string CommnadGetCapabilityes = "Get-Capabilities";
        public readonly string CommandNameGetBrightness = "Get-Brightness";
        public readonly string CommandNameGetSettings = "Get-Settings";
        public readonly string CommandNameGetSettingsChange = "Get-SettingsOnSystemChange";
        public readonly string CommandNameSetSettings = "Set-Settings";
        public readonly string CommandNameLaunchDisplayProperty = "Launch-DisplayProperties";
        public readonly string CommandNameGetAverageBrightness = "Get-AverageBrightness";
        public readonly string DataTypeCommonResponse = "CommonResponse";
        public readonly string DataTypeDisplayResponse = "DisplaySettingsResponse";
        public readonly string DataTypeCapabilityResponse = "CapabilityResponse";
        public readonly string ValBrightness = "Brightness";
        public readonly string ValAutoBrightness = "AutoBrightness";
        public readonly string ValScreenRotation = "ScreenRotation";
        public readonly string ValBrightnessLevelOnLockScreen = "BrightnessLevelOnLockScreen";
        public readonly string ValDisplayOrientation = "DisplayOrientation";
        public readonly string ValDisplayPortSwitch = "DisplayPortSwitch";
        public readonly string ValDisplayProperty = "DisplayProperty";
        public readonly string ValAverageBrightness = "AverageBrightness";
        public readonly string IntermediateResponseDuration = "IntermediateResponseDuration";
    }

    public enum XMLOnOff { OFF, ON }

    public class Setting
    {
        [XmlAttribute] public string key;
        [XmlAttribute] public string value;
        [XmlAttribute] public string enabled;
        [XmlAttribute] public string errorCode;
    }

    public class SettingList
    {
        [XmlElement("Setting")] public List<Setting> Items = new List<Setting>();
    }

    public class Capability
    {
        [XmlAttribute] public string key;
        [XmlAttribute] public string value;
    }

    public class CapabilityList
    {
        [XmlElement("Capability")] public List<Capability> Items = new List<Capability>();
    }

    public class DisplaySettingsRequest
    {
        [XmlElement("SettingList")] public SettingList List;
    }

    public class DisplaySettingsResponse
    {
        [XmlElement("SettingList")] public SettingList List;
    }

    public class CapabilityResponse
    {
        [XmlElement("CapabilityList")] public CapabilityList List;
    }

    public class CommonResponse
    {
        public string ErrorCode;
    }
}

namespace Evritra.Modern.CoreTypes.Events.WindowMessage
{
    public class WindowMessageEventConstants
    {
        public static readonly WindowMessageEventConstants Get = new WindowMessageEventConstants();

        public readonly string WindowMessageEventMonitorName = "WindowMessageEventMonitor";
        public readonly string WindowMessageSessionTriggerName = "SessionChange";
        public readonly string WindowMessageDeviceTriggerName = "DeviceChange";
        public readonly string WindowMessagePowerTriggerName = "PowerChange";
    }

    public class SessionChangeEventReaction
    {
        public int WtsSessionValue;
    }

    public class DeviceChangeEventReaction
    {
        public string DevInterfaceClassGuid;
        public int DbtEventValue;
    }
}

namespace Evritra.Modern.CoreTypes.Contracts.Messaging.v2
{
    public class ContractConstants
    {
        public static readonly ContractConstants Get = new ContractConstants();

        public readonly string ContractName = "ImController.Messaging";
        public readonly string CommandNameReceiveMessageAction = "Receive-MessageAction";
    }
}

namespace Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands
{
    public class NotificationAction
    {
        public string NotificationArguments;
    }
}

namespace Evritra.ImController.EventLogging
{
    public static class KnownConstants
    {
        public enum AppChannel { Stable }
    }
}

namespace Evritra.ImController.EventLogging.Model
{
    public enum DataClassification { SystemMetadata }

    public class UserEventVariable
    {
        public UserEventVariable(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class UserEvent
    {
        public UserEvent(string name, DataClassification classification, DateTime time)
        {
            Name = name;
            Classification = classification;
            Time = time;
        }

        public string Name { get; }
        public DataClassification Classification { get; }
        public DateTime Time { get; }
        public List<UserEventVariable> Variables { get; set; } = new List<UserEventVariable>();
    }
}

namespace Evritra.ImController.EventLogging.Services
{
    // The telemetry service is not rebuilt: each event goes to the log.
    public class TelemetryLogger
    {
        private readonly string _source;

        public TelemetryLogger(KnownConstants.AppChannel channel, string appName, string appVersion)
        {
            _source = $"{appName} {appVersion} ({channel})";
        }

        public void LogEvent(UserEvent userEvent)
        {
            var variables = string.Join(", ", userEvent.Variables.Select(v => v.Name + "=" + v.Value));
            Logger.Log(Logger.LogSeverity.Info, $"Telemetry from {_source}: {userEvent.Name} [{userEvent.Classification}] at {userEvent.Time:s}: {variables}");
        }
    }
}
