// Stand-in for Display_Core, the display hardware layer (not this project's code). No panel is driven: its state
// is kept where Windows and the plug-in's native monitor publish it, so that the plug-in's registry listener sees
// each change. HKCU ...\GenericDisplayPlugin\Change: StatusChange (1 on AC, 0 on battery, absent = AC),
// ACBrightness, DCBrightness, AutoBrightness. HKLM ...\AutoRotation: Enable (no key = no rotation capability).
// HKCU ...\GenericDisplayPlugin\DisplayPortSwitch: Capability bits, Position, StopRecommendedToast.
using System;
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.Win32;

namespace Display_Core
{
    public static class ErrorType
    {
        public const uint DEF_SUCCESS = 0;
        public const uint DEF_NO_CAPABILITY = 0x80000002;
        public const uint DEF_INVALID_PARAMETER = 0x80000003;
    }

    public class DisplayControl
    {
        private const string PanelKey = @"Software\Evritra\ImController\PluginData\GenericDisplayPlugin\Change";
        private const string RotationKey = @"Software\Microsoft\Windows\CurrentVersion\AutoRotation";
        private const string PortSwitchKey = @"SOFTWARE\Evritra\ImController\PluginData\GenericDisplayPlugin\DisplayPortSwitch";
        private const int DefaultBrightness = 50;

        private static int Read(string path, string name, int absent)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(path))
            {
                return Convert.ToInt32(key?.GetValue(name) ?? absent);
            }
        }

        private static bool IsOnAC() => Read(PanelKey, "StatusChange", 1) != 0;

        private static bool IsPercent(int value) => value >= 0 && value <= 100;

        public uint GetAllBrightness(ref int dcPercent, ref int acPercent)
        {
            dcPercent = Read(PanelKey, "DCBrightness", DefaultBrightness);
            acPercent = Read(PanelKey, "ACBrightness", DefaultBrightness);
            return ErrorType.DEF_SUCCESS;
        }

        public uint SetAllBrightness(int dcPercent, int acPercent)
        {
            if (!IsPercent(dcPercent) || !IsPercent(acPercent))
            {
                return ErrorType.DEF_INVALID_PARAMETER;
            }
            using (var key = Registry.CurrentUser.CreateSubKey(PanelKey))
            {
                key.SetValue("DCBrightness", dcPercent);
                key.SetValue("ACBrightness", acPercent);
            }
            return ErrorType.DEF_SUCCESS;
        }

        // The brightness of the power source in use; acSupported is 1 on AC, 0 on battery.
        public uint GetBrightness(out int percent, out int acSupported)
        {
            int dc = 0, ac = 0;
            GetAllBrightness(ref dc, ref ac);
            acSupported = IsOnAC() ? 1 : 0;
            percent = acSupported == 1 ? ac : dc;
            return ErrorType.DEF_SUCCESS;
        }

        public uint SetBrightness(int percent)
        {
            int dc = 0, ac = 0;
            GetAllBrightness(ref dc, ref ac);
            return IsOnAC() ? SetAllBrightness(dc, percent) : SetAllBrightness(percent, ac);
        }

        public uint GetAutoBrightness(ref int value)
        {
            value = Read(PanelKey, "AutoBrightness", 0);
            return ErrorType.DEF_SUCCESS;
        }

        public uint SetAutoBrightness(int value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(PanelKey))
            {
                key.SetValue("AutoBrightness", value);
            }
            return ErrorType.DEF_SUCCESS;
        }

        public uint GetScreenRotation(ref int value)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RotationKey))
            {
                if (key == null)
                {
                    return ErrorType.DEF_NO_CAPABILITY;
                }
                value = Convert.ToInt32(key.GetValue("Enable", 0));
                return ErrorType.DEF_SUCCESS;
            }
        }

        public uint SetScreenRotation(int value)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RotationKey, true))
            {
                if (key == null)
                {
                    return ErrorType.DEF_NO_CAPABILITY;
                }
                key.SetValue("Enable", value);
                return ErrorType.DEF_SUCCESS;
            }
        }

        public bool GetDisplayPortSwitchCapabilityBit(out int capability)
        {
            capability = Read(PortSwitchKey, "Capability", 0);
            return capability != 0;
        }

        public uint GetDisplayPortSwitch(ref int position)
        {
            if (!GetDisplayPortSwitchCapabilityBit(out _))
            {
                return ErrorType.DEF_NO_CAPABILITY;
            }
            position = Read(PortSwitchKey, "Position", 0);
            return ErrorType.DEF_SUCCESS;
        }

        public uint SetDisplayPortSwitch(int position)
        {
            if (!GetDisplayPortSwitchCapabilityBit(out _))
            {
                return ErrorType.DEF_NO_CAPABILITY;
            }
            using (var key = Registry.CurrentUser.CreateSubKey(PortSwitchKey))
            {
                key.SetValue("Position", position);
            }
            return ErrorType.DEF_SUCCESS;
        }

        // Windows would show a toast recommending the DisplayPort switch; here it is a log line.
        public void NotifyPortSwitchAvailability()
        {
            if (Read(PortSwitchKey, "StopRecommendedToast", 0) == 1)
            {
                Logger.Log(Logger.LogSeverity.Info, "DisplayPort switch recommendation stopped by the user");
                return;
            }
            Logger.Log(Logger.LogSeverity.Info, "Recommend the DisplayPort switch for the external monitor");
        }

        public bool IsCapableForControlPanel() => true;

        // Windows would open the display properties; here it is a log line.
        public uint LaunchControlPanel()
        {
            Logger.Log(Logger.LogSeverity.Info, "Launch display properties");
            return ErrorType.DEF_SUCCESS;
        }
    }
}
