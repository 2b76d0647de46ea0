/*
 * Holds the registry key paths and value names that the display plugin shares: its own data key
 * and change subkey, the Windows auto-rotation key, and an anonymous-metrics opt-in key.
 */
namespace Plugin_Display_Common
{
    class Constants
    {
        public static readonly string REG_KEY_DISPLAY = @"Software\Evritra\ImController\PluginData\GenericDisplayPlugin";
        /// <summary>
        /// REG_KEY_DISPLAY_CHANGE nests one level under REG_KEY_DISPLAY, in a Change subkey.
        /// </summary>
        public static readonly string REG_KEY_DISPLAY_CHANGE = @"Software\Evritra\ImController\PluginData\GenericDisplayPlugin\Change";
        public static readonly string REG_KEY_ROTATION_ENABLED = @"Software\Microsoft\Windows\CurrentVersion\AutoRotation";
        public static readonly string REG_KEY_USERCHOICE = @"SOFTWARE\Evritra\AnonymousMetrics";
        /// <summary>
        /// These are value names rather than paths, so they are read or written after one of the
        /// keys above is opened.
        /// </summary>
        public static readonly string REG_LAST_AUTO_BRIGHTNESS = @"LastAutoBrightness";
        public static readonly string REG_LAST_DC_BRIGHTNESS = @"LastDCBrightness";
        public static readonly string REG_LAST_AC_BRIGHTNESS = @"LastACBrightness";
        public static readonly string REG_SCREEN_LOCKED = "ScreenLocked";
        public static readonly string REG_SCREENLOCK_BRIGHTNESS_CHANGE_ENABLED = "ScreenLockBrightnessChangeEnabled";
        public static readonly string REG_UserChoice_CheckboxDataCollection = "Enabled";
    }
}
