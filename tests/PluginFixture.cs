/*
 * Prepares the registry values and files the display plug-in reads, then creates one PluginEntry
 * that every test in the "Plugin" collection shares. Afterwards it offers helpers that turn a
 * command or event into the plug-in's XML, pass it in, and unwrap the XML that comes back. Other
 * helpers read and write registry values and read the plug-in's log. Test parallelization is
 * disabled for the assembly, so tests reach the shared plug-in one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Display_Core;
using Evritra.Modern.Contracts.Display;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using Microsoft.Win32;
using Plugin_Display_Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenericDisplayPlugin.Tests
{
    /// <summary>
    /// Test classes marked with the "Plugin" collection share a single PluginFixture, which is
    /// built once before the first of them runs.
    /// </summary>
    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture> { }

    // The plug-in's RequestResponder is one per process: the machine's state that the tests rely on is laid here,
    // once, before the first PluginEntry starts, and the plug-in is driven as the service drives it (XML in and out).
    public class PluginFixture
    {
        public const string PanelKey = @"Software\Evritra\ImController\PluginData\GenericDisplayPlugin\Change";
        public const string DisplayKey = @"Software\Evritra\ImController\PluginData\GenericDisplayPlugin";
        public const string PortSwitchKey = @"SOFTWARE\Evritra\ImController\PluginData\GenericDisplayPlugin\DisplayPortSwitch";
        public const string RotationKey = @"Software\Microsoft\Windows\CurrentVersion\AutoRotation";
        public const string LogFile = "Plugins.GenericDisplayPlugin.log";
        static readonly string MachineInformation = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\ImController\\shared\\MachineInformation.xml";
        static readonly string DimmedConfig = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\Display\\config.txt";
        static readonly string AverageRecord = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Lenovo\ImController\PluginData\GenericDisplayPlugin\AverageRecord.txt";

        public PluginEntry Plugin { get; }
        public int StartDC, StartAC;

        public PluginFixture()
        {
            // The whole plug-in tree is removed without throwing if it is absent, so values left
            // by earlier runs are gone before the subkeys below are rebuilt. The port-switch key
            // sits under this tree too, because registry names ignore case.
            Registry.CurrentUser.DeleteSubKeyTree(DisplayKey, false);
            using (var panel = Registry.CurrentUser.CreateSubKey(PanelKey))
            {
                panel.SetValue("StatusChange", 1);
                panel.SetValue("DCBrightness", 15);
                panel.SetValue("ACBrightness", 15);
            }
            using (var portSwitch = Registry.CurrentUser.CreateSubKey(PortSwitchKey))
            {
                portSwitch.SetValue("Capability", 3);
            }
            // Writing under LocalMachine needs rights to change HKLM, so the fixture fails without
            // them.
            using (var rotation = Registry.LocalMachine.CreateSubKey(RotationKey))
            {
                rotation.SetValue("Enable", 0);
            }
            using (var metrics = Registry.CurrentUser.CreateSubKey(@"software\evritra\metrics"))
            {
                metrics.SetValue("com.evritra.companion", "1");
            }
            File.Delete(AverageRecord);
            // This file exists only while the plug-in is built and the starting brightness is
            // read; it is deleted again right after.
            File.WriteAllText(MachineInformation, "<MachineInformation><EnclosureType>Desktop</EnclosureType></MachineInformation>");
            File.WriteAllText(DimmedConfig, "30 70 1");

            Plugin = new PluginEntry();
            // StartDC and StartAC are filled by ref after the plug-in exists, so they hold its
            // starting brightness for tests to compare against.
            new DisplayControl().GetAllBrightness(ref StartDC, ref StartAC);
            File.Delete(MachineInformation);
        }

        public string Request(string command, string parameter = null, string contract = null, Func<string, bool> intermediate = null, WaitHandle cancel = null)
        {
            var request = new ContractRequest
            {
                Name = contract ?? DisplayContractConstants.Get.ContractName,
                Command = new ContractCommand { Name = command, Parameter = parameter }
            };
            // With no contract given, the display contract name is used. The default callback
            // accepts every intermediate response, and the default cancel handle is never
            // signalled. The raw response XML is returned.
            return Plugin.HandleAppRequest(Serializer.Serialize(request), intermediate ?? (response => true), cancel ?? new ManualResetEvent(false));
        }

        public EventResponse Event(string trigger, string parameter) =>
            Serializer.Deserialize<EventResponse>(Plugin.HandleEvent(Serializer.Serialize(new EventReaction
            {
                MonitorName = "WindowMessageEventMonitor",
                TriggerName = trigger,
                Parameter = parameter
            })));

        /// <summary>
        /// Unwraps the broker envelope to the inner Data string, which the helpers below
        /// deserialize further.
        /// </summary>
        public static string Data(string response) => Serializer.Deserialize<BrokerResponseTask>(response).ContractResponse.Response.Data;

        public static Setting[] Settings(string response) => Serializer.Deserialize<DisplaySettingsResponse>(Data(response)).List.Items.ToArray();

        /// <summary>
        /// Single throws if the key is missing or appears more than once.
        /// </summary>
        public static string Value(string response, string key) => Settings(response).Single(s => s.key == key).value;

        public static string ErrorCode(string response) => Serializer.Deserialize<CommonResponse>(Data(response)).ErrorCode;

        public static string SetParameter(params string[] keysAndValues)
        {
            var list = new SettingList();
            // Arguments are read as key/value pairs: ("A","1","B","2") gives two settings. An odd
            // count makes the last key read past the end and throw.
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                list.Items.Add(new Setting { key = keysAndValues[i], value = keysAndValues[i + 1] });
            }
            return Serializer.Serialize(new DisplaySettingsRequest { List = list });
        }

        public static object Read(string key, string name)
        {
            using (var opened = Registry.CurrentUser.OpenSubKey(key))
            {
                // Returns null when the key or the value does not exist.
                return opened?.GetValue(name);
            }
        }

        public static void Write(string key, string name, object value)
        {
            using (var opened = Registry.CurrentUser.CreateSubKey(key))
            {
                opened.SetValue(name, value);
            }
        }

        public static void Delete(string key, string name)
        {
            // CreateSubKey creates the key if it is missing, and DeleteValue with false does not
            // throw when the value is absent.
            using (var opened = Registry.CurrentUser.CreateSubKey(key))
            {
                opened.DeleteValue(name, false);
            }
        }

        /// <summary>
        /// The relative path resolves against the current directory. Take the length before an
        /// action, then pass it to LogSince to get only the text written after it.
        /// </summary>
        public static long LogLength() => new FileInfo(LogFile).Length;

        public static string LogSince(long length) => ReadShared(LogFile, length);

        // Reads a file that the plug-in may still hold open for writing.
        public static string ReadShared(string path, long from = 0)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // The offset counts bytes, not characters. It works because the seek happens
                // before the reader has buffered anything.
                reader.BaseStream.Seek(from, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }
    }
}
