/*
 * Declares P/Invoke entry points into the native BrightnessMonitor.dll that start and stop a hook
 * and register a managed callback that takes an int.
 */
using System;
using System.Runtime.InteropServices;

namespace Plugin_Display_Common
{
    /// <summary>
    /// The native side holds a pointer to the delegate, so the delegate must stay referenced in
    /// managed code while it can still be called.
    /// </summary>
    public delegate void CallbackDelegate(int value);

    class HookHelper
    {
        /// <summary>
        /// StartHook and StopHook share one signature; CharSet.Unicode marshals lpszCmdLine as
        /// UTF-16.
        /// </summary>
        [DllImport("BrightnessMonitor.dll", EntryPoint = "StartHook", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern void StartHook(IntPtr hwnd, IntPtr hinstance, string lpszCmdLine, int nCmdShow);

        [DllImport("BrightnessMonitor.dll", EntryPoint = "StopHook", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern void StopHook(IntPtr hwnd, IntPtr hinstance, string lpszCmdLine, int nCmdShow);

        [DllImport("BrightnessMonitor.dll", EntryPoint = "CallbackRegistry", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern void CallbackRegistry(CallbackDelegate callback);
    }
}
