/*
 * Drives the display plug-in end to end through the shared PluginFixture. Tests set the panel,
 * rotation and port-switch registry values that the stub display layer reads, send contract
 * requests or window-message events through the fixture, and then check the XML answer, the
 * registry values afterwards or the log lines added since a recorded log length. The plug-in
 * instance and the registry stay alive across tests, so tests first set the values they depend on
 * instead of assuming defaults, and the battery test puts StatusChange back in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Evritra.Modern.CoreTypes.Events.WindowMessage;
using Evritra.Modern.Utilities.Services;
using Plugin_Display_Common;
using Xunit;
using static GenericDisplayPlugin.Tests.PluginFixture;

namespace GenericDisplayPlugin.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other, which these tests need
    /// because they share registry keys, the log file and the plug-in's singletons.
    /// </summary>
    [Collection("Plugin")]
    public class PluginEntryTests
    {
        readonly PluginFixture _fixture;

        public PluginEntryTests(PluginFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void StartRestoresTheBrightnessLeftDimmed()
        {
            // StartDC and StartAC are the fixture's record of the panel brightness once the
            // plug-in has started.
            Assert.Equal(30, _fixture.StartDC);
            Assert.Equal(70, _fixture.StartAC);
        }

        [Fact]
        public void CapabilitiesFollowTheEnclosureAndTheRegistry()
        {
            // Keys and values come back as strings, so true and false capabilities are compared as
            // "True" and "False", and the port switch capability as the number "3".
            var data = Data(_fixture.Request("Get-Capabilities"));
            var capabilities = Serializer.Deserialize<Evritra.Modern.Contracts.Display.CapabilityResponse>(data).List.Items.ToDictionary(c => c.key, c => c.value);

            Assert.Equal("False", capabilities["Brightness"]);
            Assert.Equal("False", capabilities["BrightnessLevelOnLockScreen"]);
            Assert.Equal("True", capabilities["AutoBrightness"]);
            Assert.Equal("True", capabilities["ScreenRotation"]);
            Assert.Equal("False", capabilities["DisplayOrientation"]);
            Assert.Equal("3", capabilities["DisplayPortSwitch"]);
            Assert.Equal("True", capabilities["DisplayProperty"]);
        }

        [Fact]
        public void GetBrightnessReadsThePowerSourceInUse()
        {
            // StatusChange is absent or 1 here, and the stub treats both as AC, so the AC value 42
            // is expected and the DC value 24 is never reported.
            Write(PanelKey, "ACBrightness", 42);
            Write(PanelKey, "DCBrightness", 24);

            Assert.Equal("42", Value(_fixture.Request("Get-Brightness"), "Brightness"));
        }

        [Fact]
        public void GetSettingsReadsEverySetting()
        {
            Write(PanelKey, "ACBrightness", 33);
            Write(PanelKey, "AutoBrightness", 1);
            Write(PortSwitchKey, "Position", 2);

            var response = _fixture.Request("Get-Settings");

            Assert.Equal("33", Value(response, "Brightness"));
            Assert.Equal("ON", Value(response, "AutoBrightness"));
            Assert.Equal("2", Value(response, "DisplayPortSwitch"));
            // The response must list exactly these five keys in this order. Adding, dropping or
            // reordering a setting in the plug-in breaks this check.
            Assert.Equal(new[] { "Brightness", "AutoBrightness", "ScreenRotation", "DisplayOrientation", "DisplayPortSwitch" }, Settings(response).Select(s => s.key));
        }

        [Fact]
        public void SetSettingsChangesEachSetting()
        {
            // ScreenRotation succeeds only if the HKLM AutoRotation key exists, and
            // DisplayPortSwitch only if the Capability value is nonzero, because the stub
            // otherwise answers DEF_NO_CAPABILITY.
            var response = _fixture.Request("Set-Settings", SetParameter(
                "Brightness", "61", "AutoBrightness", "OFF", "ScreenRotation", "ON", "BrightnessLevelOnLockScreen", "ON", "DisplayPortSwitch", "1"));

            // "00000000" is the success code written as eight hex digits, which matches
            // DEF_SUCCESS (0).
            Assert.Equal("00000000", ErrorCode(response));
            var settings = _fixture.Request("Get-Settings");
            // On AC the stub's SetBrightness writes ACBrightness, so 61 is read back through the
            // same power source.
            Assert.Equal("61", Value(settings, "Brightness"));
            Assert.Equal("OFF", Value(settings, "AutoBrightness"));
            Assert.Equal("ON", Value(settings, "ScreenRotation"));
            Assert.Equal("1", Value(settings, "DisplayPortSwitch"));
            // The lock-screen setting is stored under DisplayKey, not under the panel key that the
            // stub uses.
            Assert.Equal(1, Read(DisplayKey, "ScreenLockBrightnessChangeEnabled"));
        }

        [Fact]
        public void SetSettingsRejectsValuesOfTheWrongForm()
        {
            Write(PanelKey, "AutoBrightness", 0);
            Write(PortSwitchKey, "Position", 2);

            // "maybe" is neither ON nor OFF, and "left" is not a number, so each request tests one
            // malformed value.
            var onOff = _fixture.Request("Set-Settings", SetParameter("AutoBrightness", "maybe"));
            var port = _fixture.Request("Set-Settings", SetParameter("DisplayPortSwitch", "left"));

            // A failed request is answered with the wrapper's "Request failed: " message, and the
            // AutoBrightness value written before the request must stay 0.
            Assert.StartsWith("Request failed", Data(onOff));
            Assert.Equal(0, Read(PanelKey, "AutoBrightness"));
            // The bad port value still gets the success code, but the position stays at 2.
            Assert.Equal("00000000", ErrorCode(port));
            Assert.Equal(2, Read(PortSwitchKey, "Position"));
        }

        [Fact]
        public void LaunchDisplayPropertiesOpensThem()
        {
            var log = LogLength();

            // Launching ends in the stub's LaunchControlPanel, whose only effect is this log line.
            Assert.Equal("00000000", ErrorCode(_fixture.Request("Launch-DisplayProperties")));
            Assert.Contains("Launch display properties", LogSince(log));
        }

        [Fact]
        public void MessageActionOpenStopsTheRecommendation()
        {
            // The value is deleted so that its absence can be checked after a message that carries
            // no arguments.
            Delete(PortSwitchKey, "StopRecommendedToast");
            var messaging = "ImController.Messaging";

            // A NotificationArguments value of null must be acknowledged without writing
            // StopRecommendedToast.
            var withoutArguments = _fixture.Request("Receive-MessageAction", Serializer.Serialize(new NotificationAction()), messaging);
            Assert.Equal("Message action Received", Data(withoutArguments));
            Assert.Null(Read(PortSwitchKey, "StopRecommendedToast"));

            // The "choice=open" argument is what makes the plug-in write StopRecommendedToast = 1.
            _fixture.Request("Receive-MessageAction", Serializer.Serialize(new NotificationAction { NotificationArguments = "action=toast&choice=open" }), messaging);
            Assert.Equal(1, Read(PortSwitchKey, "StopRecommendedToast"));
        }

        [Fact]
        public void AppUninstallTurnsLockScreenDimmingOff()
        {
            _fixture.Request("Set-Settings", SetParameter("BrightnessLevelOnLockScreen", "ON"));

            // Only the contract name is given here, so the request carries no parameter.
            _fixture.Request("Handle-AppUninstall", contract: "AppEvents");

            Assert.Equal(0, Read(DisplayKey, "ScreenLockBrightnessChangeEnabled"));
        }

        [Fact]
        public void ExternalMonitorArrivalRecommendsTheSwitchUntilStopped()
        {
            Delete(PortSwitchKey, "StopRecommendedToast");
            // 32768 is 0x8000, the Windows DBT_DEVICEARRIVAL value, so each event reports a device
            // arriving with the given interface class.
            string Arrival(string guid) => Serializer.Serialize(new DeviceChangeEventReaction { DevInterfaceClassGuid = guid, DbtEventValue = 32768 });
            var log = LogLength();

            // An arrival of this first interface class must not lead to
            // NotifyPortSwitchAvailability.
            _fixture.Event("DeviceChange", Arrival("00000000-0000-0000-0000-000000000000"));
            Assert.DoesNotContain("Recommend", LogSince(log));

            // An arrival of the second interface class reaches the stub's
            // NotifyPortSwitchAvailability, which logs the recommendation while
            // StopRecommendedToast is not 1.
            _fixture.Event("DeviceChange", Arrival("E6F07B5F-EE97-4A90-B076-33F57BF4EAA7"));
            Assert.Contains("Recommend the DisplayPort switch", LogSince(log));

            Write(PortSwitchKey, "StopRecommendedToast", 1);
            // The log length is taken again so that the recommendation logged just above does not
            // count, and the stub's "stopped by the user" line does not contain the checked
            // phrase.
            log = LogLength();
            _fixture.Event("DeviceChange", Arrival("E6F07B5F-EE97-4A90-B076-33F57BF4EAA7"));
            Assert.DoesNotContain("Recommend the DisplayPort switch", LogSince(log));
        }

        [Fact]
        public void PowerChangeIsLoggedAndAnswered()
        {
            var log = LogLength();

            var response = _fixture.Event("PowerChange", null);

            // A keep-alive of 0 minutes would fail this check, so any positive value passes.
            Assert.True(response.KeepAliveMinutes > 0);
            Assert.Contains("Receive event: PowerChange", LogSince(log));
        }
        [Fact]
        public void LockDimsWhenSwitchedOnAndUnlockRestoresOnce()
        {
            // 7 and 8 are the Windows WTS_SESSION_LOCK and WTS_SESSION_UNLOCK codes.
            string Session(int value) => Serializer.Serialize(new SessionChangeEventReaction { WtsSessionValue = value });
            _fixture.Request("Set-Settings", SetParameter("BrightnessLevelOnLockScreen", "ON"));
            Write(PanelKey, "ACBrightness", 80);
            Write(PanelKey, "DCBrightness", 40);
            var log = LogLength();

            _fixture.Event("SessionChange", Session(7));
            // Locking with the option on sets both AC and DC to 15, whatever they were (80 and 40
            // here).
            Assert.Equal(new object[] { 15, 15 }, new[] { Read(PanelKey, "ACBrightness"), Read(PanelKey, "DCBrightness") });
            Assert.Contains("Trigger=screen:locked", LogSince(log));

            _fixture.Event("SessionChange", Session(8));
            // Unlocking restores the values saved at lock time, 80 on AC and 40 on DC.
            Assert.Equal(new object[] { 80, 40 }, new[] { Read(PanelKey, "ACBrightness"), Read(PanelKey, "DCBrightness") });

            Write(PanelKey, "ACBrightness", 55);
            // A second unlock without a new lock must leave the 55 written in between, so the
            // values are restored only once per lock.
            _fixture.Event("SessionChange", Session(8));
            Assert.Equal(55, Read(PanelKey, "ACBrightness"));

            _fixture.Request("Set-Settings", SetParameter("BrightnessLevelOnLockScreen", "OFF"));
            // With the option off, locking must not dim, so 55 stays.
            _fixture.Event("SessionChange", Session(7));
            Assert.Equal(55, Read(PanelKey, "ACBrightness"));
        }
        [Fact]
        public void SettingsOnSystemChangeAnswersEachChangeUntilTheDurationEnds()
        {
            // Intermediate responses arrive on another thread, and BlockingCollection lets the
            // test wait up to 2000 ms for each one.
            var intermediates = new BlockingCollection<string>();
            string Poll(string duration, WaitHandle cancelEvent) => _fixture.Request("Get-SettingsOnSystemChange",
                SetParameter("IntermediateResponseDuration", duration), intermediate: response => { intermediates.Add(response); return true; }, cancel: cancelEvent);
            Write(PanelKey, "ACBrightness", 63);

            // "00:00:04" is a TimeSpan string. The poll sends the current settings at once (63),
            // then one response per change, and finishes after about 4 s.
            var poll = Task.Run(() => Poll("00:00:04", null));
            Assert.True(intermediates.TryTake(out var first, 2000));
            Assert.Equal("63", Value(first, "Brightness"));
            Write(PanelKey, "ACBrightness", 64);
            Assert.True(intermediates.TryTake(out var changed, 2000));
            Assert.Equal("64", Value(changed, "Brightness"));
            // Intermediate responses are marked not complete, while the final response is complete
            // and carries the last value, 64.
            Assert.False(Serializer.Deserialize<BrokerResponseTask>(changed).IsComplete);
            Assert.True(Serializer.Deserialize<BrokerResponseTask>(poll.Result).IsComplete);
            Assert.Equal("64", Value(poll.Result, "Brightness"));

            var cancel = new ManualResetEvent(false);
            // A one-minute duration ensures that only the cancel event can end this poll within
            // the 2-second wait.
            var cancelled = Task.Run(() => Poll("00:01:00", cancel));
            Assert.True(intermediates.TryTake(out _, 2000));
            cancel.Set();
            Assert.True(cancelled.Wait(2000));
            // A cancelled poll returns a response with empty data rather than the settings.
            Assert.Equal("", Data(cancelled.Result));

            // A session end (or a suspend) stops the monitor; the next long poll starts it again.
            var responder = typeof(PluginEntry).Assembly.GetType("Plugin_Display_Common.RequestResponder");
            // The handler is found by reflection using its private name and the singleton Instance
            // property, so renaming either breaks this test.
            responder.GetMethod("SystemEvents_SessionEnding", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(responder.GetProperty("Instance").GetValue(null), new object[] { null, EventArgs.Empty });
            // The restarted poll must give a first response and then one for the change to 65,
            // which shows the monitor is listening again.
            var restarted = Task.Run(() => Poll("00:00:03", null));
            Assert.True(intermediates.TryTake(out _, 2000));
            Write(PanelKey, "ACBrightness", 65);
            Assert.True(intermediates.TryTake(out var afterEnd, 2000));
            Assert.Equal("65", Value(afterEnd, "Brightness"));
            Assert.True(Serializer.Deserialize<BrokerResponseTask>(restarted.Result).IsComplete);
        }

        [Fact]
        public void AverageBrightnessOnBatteryIsWeightedBySeconds()
        {
            // DCBrightness is set before switching to battery, so the battery period starts at 20.
            Write(PanelKey, "DCBrightness", 20);
            try
            {
                Write(PanelKey, "StatusChange", 0);
                Thread.Sleep(1000);
                // On battery the stub's SetBrightness writes DCBrightness, so this request changes
                // the value in use from 20 to 80.
                _fixture.Request("Set-Settings", SetParameter("Brightness", "80"));
                Thread.Sleep(5000);

                // The plug-in counts a brightness until the next one has held for a second: about 2 s at 20, 4 s at 80.
                var average = int.Parse(Value(_fixture.Request("Get-AverageBrightness"), "AverageBrightness"));
                // With about 2 s at 20 and 4 s at 80, the average is (2×20 + 4×80) / 6 = 360 / 6 =
                // 60. The range 56 to 68 allows for timing drift.
                Assert.InRange(average, 56, 68);
            }
            finally
            {
                // StatusChange is set back to 1 even if the test fails, because other tests expect
                // AC.
                Write(PanelKey, "StatusChange", 1);
            }
        }
        [Fact]
        public void DebugLogIsWrittenOnceSwitchedOn()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Lenovo\ImController\PluginData\GenericDisplayPlugin\DisplayDebugLog.txt";
            // The GUID makes the marker unique, so lines left in the file by earlier runs are not
            // counted.
            var line = "debug line " + Guid.NewGuid();
            string[] Written(int count)
            {
                var written = new string[0];
                // The loop polls every 100 ms, up to 50 times (about 5 s), until count matching
                // lines appear. It returns what it found, which may be fewer.
                for (int i = 0; i < 50 && written.Length < count; i++)
                {
                    Thread.Sleep(100);
                    // Each file line is taken as tab-separated with the message in the second
                    // field, and a trailing carriage return from CRLF endings is removed.
                    written = File.Exists(path) ? ReadShared(path).Split('\n').Where(l => l.Contains(line)).Select(l => l.Split('\t')[1].TrimEnd('\r')).ToArray() : written;
                }
                return written;
            }

            // Writing happens only while isWriteLog is true, so it is switched on first.
            LogHelper.isWriteLog = true;
            LogHelper.WriteLog(line);
            Assert.Equal(new[] { line }, Written(1));

            // Lines logged from many threads at once are each written once.
            var lines = Enumerable.Range(0, 2000).Select(i => line + " #" + i).ToArray();
            Parallel.ForEach(lines, LogHelper.WriteLog);
            // The first line plus 2000 parallel lines gives 2001 expected. Both sides are sorted
            // because threads may write in any order, and an exact match also catches lost or
            // doubled lines.
            Assert.Equal(lines.Append(line).OrderBy(l => l), Written(lines.Length + 1).OrderBy(l => l));
        }
    }
}
