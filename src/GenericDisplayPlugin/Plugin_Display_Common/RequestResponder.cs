/*
 * Serves display-setting requests for a plugin and reacts to session, power and device events, all
 * through the single shared instance returned by Instance. Requests for brightness,
 * auto-brightness, rotation and port-switch go to new DisplayControl objects, and each reply is
 * serialized into a BrokerResponseTask or EventResponse that carries the current KeepAliveMins. A
 * lock-screen dimming feature saves the current DC and AC brightness with a lock flag to a config
 * text file, dims the display on lock, and restores it from that file on unlock, on the hook
 * callback, at session end, on a session switch or on one power event type. The bRecovered flag
 * and the file's lock flag, guarded by rLock and hLock, make each dim lead to at most one restore.
 * OptInorOut ties the plugin's event preference and keep-alive time to port-switch capability and
 * to the lock-screen switch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Contracts.Display;
using Display_Core;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.ImController.EventLogging.Services;
using Evritra.ImController.EventLogging.Model;
using System.IO;
using System.ServiceProcess;
using System.Management;
using System.Runtime.InteropServices;
using Evritra.Modern.CoreTypes.Events.WindowMessage;
using System.Reflection;
using Evritra.ImController.EventLogging;
using Microsoft.Win32;
using Evritra.Modern.ImController.ImClient.Plugin;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands;

namespace Plugin_Display_Common
{
    /// <summary>
    /// Built only through the private constructor and the locked Instance getter, so one object
    /// holds all monitor, hook and config state for the process.
    /// </summary>
    class RequestResponder
    {
        /// <summary>
        /// Holds the delegate handed to HookHelper.CallbackRegistry so that a reference to it stays
        /// reachable for as long as this responder lives.
        /// </summary>
        private CallbackDelegate hookDelegate;
        static private string _PluginVersion = null;
        TelemetryLogger m_imcTelemetryLogger = null;
        /// <summary>
        /// Creates the telemetry logger on first use, tagged with the stable channel and
        /// PluginVersion. If construction throws, the getter returns null and a later call tries
        /// again.
        /// </summary>
        public TelemetryLogger imcTelemetryLogger 
        {
            get
            {
                try
                {
                    if (m_imcTelemetryLogger == null)
                    {
                        m_imcTelemetryLogger = new TelemetryLogger(KnownConstants.AppChannel.Stable, "GenericDisplayPlugin", PluginVersion);
                    }
                    return m_imcTelemetryLogger;
                }
                catch { }
                return null;
            }
            set
            {
                m_imcTelemetryLogger = value;
            }
        }
        /// <summary>
        /// Set to false by GetEnclosureType when the machine information names a desktop enclosure.
        /// Capability then reports brightness and lock-screen brightness as unsupported.
        /// </summary>
        bool isFeatureSupported = true;
        private object hLock = new object();
        private object rLock = new object();

        /// <summary>
        /// True when no dim is pending. The lock handler sets it to false when it starts the hook,
        /// and the unlock handler or HookCallback sets it back under rLock, so only the first of
        /// them restores brightness.
        /// </summary>
        bool bRecovered = true;
        /// <summary>
        /// Mirrors the lock-screen brightness registry value. SetCommand, AppChanged and
        /// GetScreenLockBrightnessChangeSetting update it, and OptInorOut reads it.
        /// </summary>
        bool IsSwitchOn = false;
        bool IsUserChoiceChecked = true;
        /// <summary>
        /// Sent with every response. OptInorOut switches it between 9000 and 5.
        /// </summary>
        int KeepAliveMins = 9000;
        static string MachineInfoPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Evritra\\ImController\\shared\\MachineInformation.xml";
        
        /// <summary>
        /// Native entry point run on m_thread by StartMonitor. It is called with zero handles, an
        /// empty command line and a show value of 0.
        /// </summary>
        [DllImport("BrightnessMonitor.dll", EntryPoint = "RunBrightnessMonitor", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern void RunBrightnessMonitor(IntPtr hwnd, IntPtr hinstance, string lpszCmdLine, int nCmdShow);
       
        static private RequestResponder _instance = null;
        static private readonly object SynObject = new object();
        static private string PluginVersion
        {
            get
            {
                if (_PluginVersion == null)
                {
                    _PluginVersion = Assembly.GetExecutingAssembly()?.GetName()?.Version?.ToString();
                }
                return _PluginVersion ?? "0.0.0.0";
            }
        }
        /// <summary>
        /// Startup order: read the enclosure type, undo any dim left over from an earlier run,
        /// start the monitors, then set the event preference only if one of two named processes is
        /// already running.
        /// </summary>
        private RequestResponder()
        {
            GetEnclosureType();
            RecoverDynamicBrightnessControl();
            StartMonitor();
            if (IsSettingsAppRunning())
            {
                OptInorOut();
            }
        }

        public static RequestResponder Instance
        {
            get
            {
                lock (SynObject)
                {
                    // The lock makes sure that concurrent first calls build just one instance,
                    // because the constructor has side effects such as starting threads and
                    // subscribing to system events.
                    return _instance ?? (_instance = new RequestResponder());
                }
            }   
        }

        /// <summary>
        /// Sends one telemetry event with fixed result fields (code "0", duration "0") and only
        /// when IsToggleOn allows it. If the logger getter returned null, LogEvent throws, and the
        /// catch below logs that as a warning.
        /// </summary>
        private void ApplyMetricsData(string SettingName, string SettingValue,string Trigger)
        {
            try
            {
                if (IsToggleOn())
                {
                    UserEvent tlMessage = new UserEvent(
                    "TaskAction",
                    DataClassification.SystemMetadata,
                    DateTime.Now)
                    {
                        Variables = new List<UserEventVariable>
                      {
                        new UserEventVariable ("TaskName",SettingName),
                        new UserEventVariable ("TriggerType","event"),
                        new UserEventVariable ("Trigger",Trigger),
                        new UserEventVariable ("TaskParm",SettingValue),
                        new UserEventVariable ("TaskResultCode","0"),
                        new UserEventVariable ("TaskResultDesc","null"),
                        new UserEventVariable ("TaskDuration","0")
                      }
                    };

                    imcTelemetryLogger.LogEvent(tlMessage);
                }
            }
            catch(Exception e)
            {
                Logger.Log(Logger.LogSeverity.Warning, "ApplyMetricsData:" + e.Message);
            }
        }
        /// <summary>
        /// Checks if Opt-in is on.
        /// </summary>
        private bool IsToggleOn()
        {
            // Opens the 64-bit view of HKCU, so the same value is read whether the process is 32-
            // or 64-bit. A stored string "1" or a DWORD 1 both give ToString() == "1", and
            // anything else, including a missing key or value, means off.
            RegistryKey baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, RegistryView.Registry64);
            RegistryKey key = baseKey.OpenSubKey(@"software\evritra\metrics");
            if (key == null) { return false; }
            object result = key.GetValue("com.evritra.companion");
            if (result == null) { return false; }
            if (result.ToString() == "1") { return true; }
            return false;
        }
        
        /// <summary>
        /// Runs once at startup. If a saved config exists, both brightness values are restored
        /// whatever the saved lock flag is. The Display folder holding config.txt and the
        /// lock-screen registry value are then deleted, so the dimming feature is off until a
        /// SetCommand turns it back on.
        /// </summary>
        private void RecoverDynamicBrightnessControl()
        {
            try
            {
                DisplayControl displayControl = new DisplayControl();
                int dcPercent, acPercent, lockState;
                ReadConfig(out dcPercent, out acPercent, out lockState);
                // ReadConfig leaves -1 for a value it couldn't read. For example, a config of "60
                // 80 1" restores DC 60 and AC 80, while a missing file skips the restore.
                if (dcPercent != -1 && acPercent != -1)
                {
                    displayControl.SetAllBrightness(dcPercent, acPercent);
                }
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\Display";
                if (Directory.Exists(folderPath))
                {
                    Directory.Delete(folderPath, true);
                }
                var key = Registry.CurrentUser.OpenSubKey(Constants.REG_KEY_DISPLAY, true);
                if (key != null)
                {
                    key.DeleteValue(Constants.REG_SCREENLOCK_BRIGHTNESS_CHANGE_ENABLED, false);
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, ex.Message);
            }
        }
        /// <summary>
        /// Fires when the Windows session is ending. Brightness is restored before the monitor is
        /// stopped, because StopMonitor also stops the hook that would otherwise trigger the
        /// restore.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, EventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Info, "SystemEvents_Sessionending");
            RecoverBrightness();
            StopMonitor();
        }
        /// <summary>
        /// Any session switch restores brightness. RecoverBrightness does nothing unless the config
        /// file's lock flag is 1.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, EventArgs e)
        {
            Logger.Log(Logger.LogSeverity.Info, "SystemEvents_SessionSwitch");
            RecoverBrightness();
        }

        /// <summary>
        /// Handles Win32_PowerManagementEvent notifications. Only EventType 4 restores brightness
        /// and then stops the monitor, and every other event type is ignored.
        /// </summary>
        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                int eventType = Convert.ToInt32(e.NewEvent.Properties["EventType"].Value);
                if (eventType == 4)
                {
                    Logger.Log(Logger.LogSeverity.Info, "PowerEvents_4");
                    RecoverBrightness();
                    StopMonitor();
                }
            }
            catch (Exception err)
            {
                Logger.Log(Logger.LogSeverity.Warning, err.Message);
            }
        }
        
        //implement monitor brightness
        private ManagementEventWatcher m_watcher = null;
        /// <summary>
        /// Listener that is created lazily and shared with GetAverageBrightnessSetting and
        /// GetSettingsOnSystemChange, which assigns its m_hNotify handle.
        /// </summary>
        private RegisterListener m_gListener = null;
        private Thread m_thread = null;
        /// <summary>
        /// Guards StartMonitor so that threads and event subscriptions are set up only once.
        /// StopMonitor clears it so the monitor can be started again.
        /// </summary>
        private bool m_isRun = false;
        /// <summary>
        /// Tears down in order: the hook, the native monitor thread, the listener (saving its data
        /// to the registry before stopping it), the WMI watcher, and then the SystemEvents
        /// handlers. An exception at any step skips the rest and leaves m_isRun true.
        /// </summary>
        private void StopMonitor()
        {            
            try
            {
                HookHelper.StopHook(IntPtr.Zero, IntPtr.Zero, String.Empty, 0);
                if (m_thread != null)
                {
                    m_thread.Abort();
                    m_thread = null;
                }
                if (m_gListener != null)
                {
                    m_gListener.SaveDataToReg();
                    m_gListener.StopListener();
                    m_gListener = null;
                }
                if (m_watcher != null)
                {
                    m_watcher.Stop();
                    m_watcher = null;
                }
                SystemEvents.SessionEnding -= SystemEvents_SessionEnding;
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                m_isRun = false;
                Logger.Log(Logger.LogSeverity.Info, "System Shutdown, kill thread");
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Warning, e.Message);
            }
        }
        /// <summary>
        /// The whole body runs only while m_isRun is false, so repeated calls from the constructor
        /// and from GetSettingsOnSystemChange never subscribe handlers twice. An existing listener
        /// is reused.
        /// </summary>
        private void StartMonitor()
        {
            if(!m_isRun)
            {
                Logger.Log(Logger.LogSeverity.Info, "Plugin init, Start Monitor:" + Environment.UserName);
                m_isRun = true;
                if (m_gListener == null)
                {
                    m_gListener = new RegisterListener();
                }
                // The native monitor call runs on its own thread so that the constructor and
                // request handlers are not held up by it. StopMonitor keeps this reference in
                // order to abort it.
                m_thread = new System.Threading.Thread(() => 
                {
                    RunBrightnessMonitor(IntPtr.Zero, IntPtr.Zero, String.Empty, 0);
                });
                m_thread.Start();
                SystemEvents.SessionEnding += SystemEvents_SessionEnding;
                SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
                // A failure to start the WMI watcher is only logged. The monitor thread and
                // session handlers stay active and m_isRun stays true.
                try
                {
                    m_watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_PowerManagementEvent"));
                    m_watcher.EventArrived += watcher_EventArrived;
                    m_watcher.Start();
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogSeverity.Warning, "StartMonitor: " + e.Message);
                }
            }
        }
        
        /// <summary>
        /// Writes the three values on one line separated by spaces, for example "60 80 1", to
        /// config.txt in the common documents Display folder, creating the folder first if needed.
        /// Failures are logged and not rethrown.
        /// </summary>
        private void WriteConfig(int dcPercent, int acPercent, int lockState)
        {
            try
            {
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\Display";
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                
                string filePath = folderPath + "\\config.txt";
                string lines = dcPercent + " " + acPercent + " " + lockState;
                File.WriteAllText(filePath, lines);
            }
            catch(Exception e)
            {
                Logger.Log(Logger.LogSeverity.Warning, e.Message);
            }
        }

        /// <summary>
        /// Every output starts at -1, and only a file that splits into exactly three words is
        /// parsed. Parsing goes left to right, so for "60 x 1" dcPercent becomes 60, the parse of
        /// "x" throws, and acPercent and lockState stay -1.
        /// </summary>
        private void ReadConfig(out int dcPercent,out int acPercent,out int lockState)
        {
            dcPercent = -1;
            acPercent = -1;
            lockState = -1;
            try
            {
                string filePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + "\\Display\\config.txt";
                if (!File.Exists(filePath))
                {
                    return;
                }

                string[] words = File.ReadAllText(filePath).Split(' ');
                if(words.Length == 3)
                {
                    dcPercent = int.Parse(words[0]);
                    acPercent = int.Parse(words[1]);
                    lockState = int.Parse(words[2]);
                }

            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Warning, e.Message);
            }
            
        }

        private List<KeyValuePair<string, string>> m_List = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Formats the error as eight uppercase hex digits, so 5 becomes "00000005". The reply is
        /// wrapped as a complete, 100% task with the current KeepAliveMins.
        /// </summary>
        private Task<BrokerResponseTask> CreateSetResponse(uint error)
        {
            var response = new CommonResponse();
            response.ErrorCode = error.ToString("X8");

            var taskResponse = new BrokerResponseTask
            { 
                KeepAliveMinutes = KeepAliveMins,
                ContractResponse = new ContractResponse{ContractVersion=DisplayContractConstants.Get.ContractVersion,Response=new ResponseData{Data= Serializer.Serialize<CommonResponse>(response), DataType=DisplayContractConstants.Get.DataTypeCommonResponse}},
                IsComplete = true,
                PercentageComplete = 100
            };
            return Task.FromResult(taskResponse);
        }

        /// <summary>
        /// A null list is allowed. GetSettingsOnSystemChange passes null and then replaces the
        /// serialized data with an empty string.
        /// </summary>
        private Task<BrokerResponseTask> CreateGetResponse(SettingList list)
        {
            DisplaySettingsResponse response = new DisplaySettingsResponse();
            response.List = list;
            var taskResponse = new BrokerResponseTask
            {
                KeepAliveMinutes = KeepAliveMins,
                ContractResponse = new ContractResponse { ContractVersion = DisplayContractConstants.Get.ContractVersion, Response = new ResponseData { Data = Serializer.Serialize<DisplaySettingsResponse>(response), DataType = DisplayContractConstants.Get.DataTypeDisplayResponse } },
                IsComplete = true,
                PercentageComplete = 100
            };
            
            return Task.FromResult(taskResponse);
        }

        public async Task<BrokerResponseTask> HandleSetCommand(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken) => await SetCommand(request);

        /// <summary>
        /// Applies each requested setting in order, and ret keeps only the result of the last one
        /// that sets it. For example, a failed brightness followed by a successful auto-brightness
        /// reports success.
        /// </summary>
        Task<BrokerResponseTask> SetCommand(ContractRequest request)
        {
            uint ret = ErrorType.DEF_SUCCESS;
            // Nothing in this method catches exceptions, so a bad parameter, an unknown XMLOnOff
            // text in Enum.Parse or a non-numeric brightness value is thrown to the caller.
            DisplaySettingsRequest req = Serializer.Deserialize<DisplaySettingsRequest>(request.Command.Parameter);
            DisplayControl displayControl = new DisplayControl();
            foreach (Setting setting in req.List.Items)
            {
                if (setting.key == DisplayContractConstants.Get.ValBrightness)
                {
                    ret = displayControl.SetBrightness(Convert.ToInt32(setting.value));
                }
                else if (setting.key ==DisplayContractConstants.Get.ValAutoBrightness)
                {
                    XMLOnOff autoBrightness = (XMLOnOff)Enum.Parse(typeof(XMLOnOff), setting.value);
                    ret = displayControl.SetAutoBrightness(autoBrightness == XMLOnOff.ON ? 1 : 0);
                }
                else if (setting.key == DisplayContractConstants.Get.ValScreenRotation)
                {
                    XMLOnOff screenRotation = (XMLOnOff)Enum.Parse(typeof(XMLOnOff), setting.value);
                    ret = displayControl.SetScreenRotation(screenRotation == XMLOnOff.ON ? 1:0);
                }
                else if (setting.key == DisplayContractConstants.Get.ValBrightnessLevelOnLockScreen)
                {
                    // The lock-screen switch is stored in the registry instead of going through
                    // DisplayControl, and ret is not changed. The in-memory switch and the event
                    // preference are updated together with the stored value.
                    XMLOnOff brightnessLevelOnLockScreen = (XMLOnOff)Enum.Parse(typeof(XMLOnOff), setting.value);
                    var key = Registry.CurrentUser.CreateSubKey(Constants.REG_KEY_DISPLAY);
                    if (key != null)
                    {
                        key.SetValue(Constants.REG_SCREENLOCK_BRIGHTNESS_CHANGE_ENABLED, brightnessLevelOnLockScreen == XMLOnOff.ON?1:0);
                        key.Close();
                        IsSwitchOn = brightnessLevelOnLockScreen == XMLOnOff.ON;
                        OptInorOut();
                    }
                }
                else if (setting.key == DisplayContractConstants.Get.ValDisplayOrientation)
                {
                }
                else if (setting.key == DisplayContractConstants.Get.ValDisplayPortSwitch)
                {
                    // A non-integer port value skips the setting and leaves ret and the event
                    // preference unchanged.
                    if (!int.TryParse(setting.value, out int nVal))
                    {
                        continue;
                    }

                    ret = displayControl.SetDisplayPortSwitch(nVal);
                    OptInorOut();
                }
            }
            return CreateSetResponse(ret);
        }

        bool IsControlPanelCapable()
        {
            DisplayControl display = new DisplayControl();
            return display.IsCapableForControlPanel();
        }

        public async Task<BrokerResponseTask> LaunchControlPanel(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken) => await ControlPanel(request);
        
        Task<BrokerResponseTask> ControlPanel(ContractRequest request)
        {
            DisplayControl display = new DisplayControl();
            uint nRet = display.LaunchControlPanel();

            return CreateSetResponse(nRet);
        }

        /// <summary>
        /// Treats a setting as capable unless its error code is exactly the hex string of
        /// DEF_NO_CAPABILITY. Any other error code, including a failure code, still reports True.
        /// </summary>
        Capability GetCapabilityFromSetting(Setting setting)
        {
            Capability capability = new Capability();
            capability.key = setting.key;
            capability.value = setting.errorCode == ErrorType.DEF_NO_CAPABILITY.ToString("X8") ? Boolean.FalseString : Boolean.TrueString;
            return capability;
        }

        bool GetDisplayPortCapability(out int nCap)
        {
            DisplayControl displayControl = new DisplayControl();
            return displayControl.GetDisplayPortSwitchCapabilityBit(out nCap);
        }
        public async Task<BrokerResponseTask> GetCapabilities(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken) => await Capability();
       
        /// <summary>
        /// Builds the capability list in a fixed order. Brightness and lock-screen brightness
        /// follow isFeatureSupported, three entries come from GetCapabilityFromSetting, the port
        /// switch carries the raw capability number, and display properties follow
        /// IsControlPanelCapable.
        /// </summary>
        Task<BrokerResponseTask> Capability()
        {
            CapabilityList list = new CapabilityList();
            Capability setting = new Capability();
            setting.key = DisplayContractConstants.Get.ValBrightness;
            setting.value = isFeatureSupported == true ? Boolean.TrueString : Boolean.FalseString;
            list.Items.Add(setting);

            setting = new Capability();
            setting.key = DisplayContractConstants.Get.ValBrightnessLevelOnLockScreen;
            setting.value = isFeatureSupported == true ? Boolean.TrueString : Boolean.FalseString;
            list.Items.Add(setting);
            
            list.Items.Add(GetCapabilityFromSetting(GetAutoBrightnessSetting()));
            list.Items.Add(GetCapabilityFromSetting(GetScreenRotationSetting()));
            // GetDisplayOrientationSetting always returns DEF_NO_CAPABILITY, so this entry is
            // always False.
            list.Items.Add(GetCapabilityFromSetting(GetDisplayOrientationSetting()));

            setting = new Capability();
            setting.key = DisplayContractConstants.Get.ValDisplayPortSwitch;
            int nVal = 0;
            // The boolean result is ignored here. Whatever number
            // GetDisplayPortSwitchCapabilityBit writes to nVal is reported as text, with 0 if it
            // writes none.
            GetDisplayPortCapability(out nVal);
            setting.value = nVal.ToString();
            list.Items.Add(setting);

            setting = new Capability();
            setting.key = DisplayContractConstants.Get.ValDisplayProperty;
            setting.value = IsControlPanelCapable() == true ? Boolean.TrueString : Boolean.FalseString;
            list.Items.Add(setting);

            CapabilityResponse response = new CapabilityResponse();
            response.List = list;
            var taskResponse = new BrokerResponseTask
            {
                KeepAliveMinutes = KeepAliveMins,
                ContractResponse = new ContractResponse { ContractVersion = DisplayContractConstants.Get.ContractVersion, Response = new ResponseData { Data = Serializer.Serialize<CapabilityResponse>(response), DataType = DisplayContractConstants.Get.DataTypeCapabilityResponse } },
                IsComplete = true,
                PercentageComplete = 100
            };

            return Task.FromResult(taskResponse);
        }

        public async Task<BrokerResponseTask> GetAverageBrightness(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken) => await AverageBrightness();


        Task<BrokerResponseTask> AverageBrightness()
        {
            SettingList list = new SettingList();
            list.Items.Add(GetAverageBrightnessSetting());

            return CreateGetResponse(list);
        }

        /// <summary>
        /// Recreates the listener if StopMonitor cleared it, so an average can still be read after
        /// a shutdown event. Enabled is always reported as True.
        /// </summary>
        Setting GetAverageBrightnessSetting()
        {
            Setting setting = new Setting();
            setting.key = DisplayContractConstants.Get.ValAverageBrightness;
            
            int nVal = 0;
            if(m_gListener == null)
            {
                m_gListener = new RegisterListener();
            }
            setting.errorCode = m_gListener.GetAverageBrightness(ref nVal).ToString("X8");
            setting.value = nVal.ToString();
            setting.enabled = Boolean.TrueString;
            return setting;
        }

        public async Task<BrokerResponseTask> GetBrightness(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken) => await Brightness();


        Task<BrokerResponseTask> Brightness()
        {
            SettingList list = new SettingList();
            list.Items.Add(GetBrightnessSetting());
            
            return CreateGetResponse(list);
        }
        public async Task<BrokerResponseTask> GetAllSettings(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)=>await AllSetting();
        /// <summary>
        /// Streams the full settings list to the caller until the requested duration runs out. It
        /// returns null if the token is already cancelled on entry and returns a single snapshot if
        /// the duration can't be parsed.
        /// </summary>
        public async Task<BrokerResponseTask> GetSettingsOnSystemChange(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            BrokerResponseTask response = null;
            if (!cancellationToken.IsCancellationRequested)
            {
                
                try
                {

                    TimeSpan interval;
                    // First throws if no item carries the IntermediateResponseDuration key, and
                    // the catch below then answers with one full snapshot.
                    if (TimeSpan.TryParse(Serializer.Deserialize<DisplaySettingsRequest>(request.Command.Parameter).List.Items
                                .First(setting => (setting.key == DisplayContractConstants.Get.IntermediateResponseDuration)).value, out interval))
                    {
                        StartMonitor();
                        // The auto-reset event starts signalled, so the first WaitAny returns
                        // index 1 at once and the caller gets the current settings straight away.
                        // After that, the listener signals it on each change. The using block
                        // disposes it when the loop exits.
                        using (m_gListener.m_hNotify = new EventWaitHandle(true, EventResetMode.AutoReset))
                        {
                            var cts = new CancellationTokenSource(interval);
                            // WaitAny returns the lowest index when several handles are signalled.
                            // This means cancellation is checked before a pending notification,
                            // and a pending notification is handled before the timeout.
                            var whArray = new[] { cancellationToken.WaitHandle, m_gListener.m_hNotify, cts.Token.WaitHandle };
                            while (true)
                            {
                                var idx = WaitHandle.WaitAny(whArray);
                                if (0 == idx)
                                {
                                    // On cancellation the reply is a complete response with empty
                                    // data.
                                    response = await CreateGetResponse(null);
                                    response.ContractResponse.Response.Data = string.Empty;
                                    return response;
                                }
                                if (1 == idx)
                                {
                                    response = await AllSetting();
                                    // Intermediate replies are marked incomplete at 0% so the
                                    // caller keeps waiting for the final reply that follows the
                                    // timeout.
                                    response.IsComplete = false;
                                    response.PercentageComplete = 0;

                                    // A false return from the delivery callback ends the stream
                                    // early with an empty complete response.
                                    if (intermediateResponseFunction(Serializer.Serialize(response)))
                                    {
                                        continue;
                                    }

                                    Logger.Log(Logger.LogSeverity.Info, "intermediateResponseFunction Fail");
                                    response = await CreateGetResponse(null);
                                    response.ContractResponse.Response.Data = String.Empty;
                                    return response;
                                }
                                if (2 == idx)
                                {
                                    break;
                                }
                            }

                            // Reached only when the duration elapses. The last reply is a fresh
                            // full snapshot marked complete.
                            response = await AllSetting();
                            return response;
                        }
                    }

                    response = await AllSetting();
                
                }
                catch (System.Exception e)
                {
                    Logger.Log(Logger.LogSeverity.Warning, e.Message);
                    response = await AllSetting();
                }
                
            }
            return response;
        }

        /// <summary>
        /// Without the machine information file, or if the EnclosureType node is missing (the null
        /// node throws and is logged), the feature stays supported. The check is case-insensitive,
        /// so "Desktop" also matches.
        /// </summary>
        public void GetEnclosureType()
        {
            try
            {
                if (!File.Exists(MachineInfoPath))
                {
                    return; //default 
                }
                XmlDocument doc = new XmlDocument();
                // With no resolver set, the XML loader does not fetch external DTDs or entities.
                doc.XmlResolver = null;
                StreamReader srr = new StreamReader(MachineInfoPath, true);
                doc.Load(srr);
                if (doc.SelectSingleNode("//EnclosureType").InnerText.ToLower().Contains("desktop"))
                {
                    isFeatureSupported = false;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Warning, e.Message);
            }
        }
        /// <summary>
        /// Opts the plugin out of events and sets the keep-alive to 5 minutes only when the port
        /// switch isn't supported and the lock-screen switch is off. Either feature being available
        /// opts in with a keep-alive of 9000.
        /// </summary>
        public void OptInorOut()
        {
            var imp = PluginManager.GetInstance();
            imp.Setup("GenericDisplayPlugin");
            if (!this.IsDisplayPortSwitchCapable && !IsSwitchOn)
            {
                KeepAliveMins = 5;
                imp.SetEventPreference(PluginManager.PluginEventPreference.Opt_Out);
                Logger.Log(Logger.LogSeverity.Info, "OptinorOut: Disabled, KeepAliveMins = 5");
            }
            else
            {
                KeepAliveMins = 9000;
                imp.SetEventPreference(PluginManager.PluginEventPreference.Opt_In);
                Logger.Log(Logger.LogSeverity.Info, "OptinorOut: Enabled, KeepAliveMins = 9000");
            }
        }
        /// <summary>
        /// The lock-screen switch and the average brightness are not part of this list, and
        /// brightness, auto-brightness, rotation, orientation and port switch always appear in that
        /// order.
        /// </summary>
        private Task<BrokerResponseTask> AllSetting()
        {
            SettingList list = new SettingList();
            list.Items.Add(GetBrightnessSetting());
            list.Items.Add(GetAutoBrightnessSetting());
            list.Items.Add(GetScreenRotationSetting());
            list.Items.Add(GetDisplayOrientationSetting());
            list.Items.Add(GetDisplayPortSwitchSetting());
            
            return CreateGetResponse(list);
        }

        private Setting GetBrightnessSetting()
        {
            Setting setting = new Setting();
            setting.key = DisplayContractConstants.Get.ValBrightness;
            DisplayControl displayControl = new DisplayControl();
            int value,enable;
            // The enable output of GetBrightness is ignored, and the setting always reports
            // Enabled as True.
            setting.errorCode = displayControl.GetBrightness(out value, out enable).ToString("X8");
            setting.value = value.ToString();
            setting.enabled = Boolean.TrueString;
            return setting;
        }

        /// <summary>
        /// Reading the setting also refreshes IsSwitchOn as a side effect, so each session event
        /// runs on the current registry state. A missing key or value counts as off. The stored
        /// value is cast straight to int.
        /// </summary>
        private Setting GetScreenLockBrightnessChangeSetting()
        {
            Setting setting = new Setting();
            setting.key = DisplayContractConstants.Get.ValBrightnessLevelOnLockScreen;
            int result = 0;
            var key = Registry.CurrentUser.OpenSubKey(Constants.REG_KEY_DISPLAY);
            if (key != null)
            {
                result = (int)key.GetValue(Constants.REG_SCREENLOCK_BRIGHTNESS_CHANGE_ENABLED, 0);
            }
            IsSwitchOn = result == 1;//if registry not exist, closed swtich in default
            setting.value = result == 1 ? XMLOnOff.ON.ToString() : XMLOnOff.OFF.ToString();
            setting.enabled = Boolean.TrueString;
            setting.errorCode = ErrorType.DEF_SUCCESS.ToString("X8");
            return setting;
        }

        private Setting GetAutoBrightnessSetting()
        {
            Setting setting = new Setting();
            setting.key = DisplayContractConstants.Get.ValAutoBrightness;
            DisplayControl displayControl = new DisplayControl();
            int value = 0;
            uint ret = displayControl.GetAutoBrightness(ref value);
            // Only 1 maps to ON, and any other value, including 0 from a failed read, maps to OFF.
            setting.value = value == 1 ? XMLOnOff.ON.ToString() : XMLOnOff.OFF.ToString();
            setting.enabled = Boolean.TrueString;
            setting.errorCode = ret.ToString("X8");
            return setting;
        }

        private Setting GetScreenRotationSetting()
        {
            Setting setting = new Setting();
            setting.key = DisplayContractConstants.Get.ValScreenRotation;
            DisplayControl displayControl = new DisplayControl();
            int value = 0;
            uint ret = displayControl.GetScreenRotation(ref value);
            setting.value = value == 1 ? XMLOnOff.ON.ToString() : XMLOnOff.OFF.ToString();
            // A rotation value of 3 reports OFF and disabled, because the ON check above only
            // accepts 1.
            if (value == 3)
            {
                setting.enabled = Boolean.FalseString;
            }
            else
            {
                setting.enabled = Boolean.TrueString;
            }
            setting.errorCode = ret.ToString("X8");
            return setting;
        }
        
        private Setting GetDisplayPortSwitchSetting()
        {
            Setting setting = new Setting();
            setting.key = DisplayContractConstants.Get.ValDisplayPortSwitch;
            DisplayControl displayControl = new DisplayControl();
            int value = 0;
            setting.errorCode = displayControl.GetDisplayPortSwitch(ref value).ToString("X8");
            setting.enabled = Boolean.TrueString;
            setting.value = value.ToString();
            return setting;
        }

        /// <summary>
        /// Has no value or enabled flag, only the no-capability code, so Capability reports it as
        /// False.
        /// </summary>
        private Setting GetDisplayOrientationSetting()
        {
            Setting setting = new Setting();
            setting.key = DisplayContractConstants.Get.ValDisplayOrientation;
            setting.errorCode = ErrorType.DEF_NO_CAPABILITY.ToString("X8");
            return setting;
        }
        /// <summary>
        /// Compares lower-cased process names with two fixed names. If enumerating the processes
        /// throws, the result is false.
        /// </summary>
        private bool IsSettingsAppRunning()
        {
            try
            {
                foreach (var process in Process.GetProcesses())
                {
                    if (process.ProcessName.ToLower() == "settings" || process.ProcessName.ToLower() == "evritra.discovery")
                    {
                        return true;
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Log(Logger.LogSeverity.Warning, e.Message);
            }
            return false;
        }
        /// <summary>
        /// Registered with HookHelper when the screen locks. Under rLock, only the first of this
        /// callback and the unlock handler finds bRecovered false, stops the hook and restores
        /// brightness.
        /// </summary>
        private void HookCallback(int value)
        {
            Logger.Log(Logger.LogSeverity.Info, string.Format("Receive Hook Callback {0}，revocer {1}, do the recover", value,bRecovered));
            lock (rLock)
            {
                if (!bRecovered)
                {
                    bRecovered = true;
                    //stop the C++ hook
                    HookHelper.StopHook(IntPtr.Zero, IntPtr.Zero, String.Empty, 0);
                    RecoverBrightness();//callback from native HookProc, DoCallback
                }
            }
        }
        /// <summary>
        /// hLock keeps the read, restore and write sequence from interleaving with the save step of
        /// the lock handler. Acting only when the saved lock flag is 1 and then writing 0 makes
        /// later calls do nothing. For example, "60 80 1" restores 60/80 and leaves "60 80 0".
        /// </summary>
        private void RecoverBrightness()
        {
            lock (hLock)
            {
                DisplayControl displayControl = new DisplayControl();
                int dc, ac, lockStateToRecover;
                ReadConfig(out dc, out ac, out lockStateToRecover);
                if (lockStateToRecover == 1)
                {
                    if (dc != -1 && ac != -1)
                    {
                        displayControl.SetAllBrightness(dc, ac);
                    }
                    WriteConfig(dc, ac, 0);//keep the original brightness record
                    ApplyMetricsData("BrightnessControl", "disabled", "screen:unlocked");
                    Logger.Log(Logger.LogSeverity.Info, "RecoverBrightness: DC:" + dc + " AC:" + ac);
                }
            }
        }
        public async Task<EventResponse> OnSessionChange(EventReaction reaction) => await SessionChange(reaction);

        /// <summary>
        /// The lock-screen switch is read from the registry on every event, so turning it off makes
        /// both lock and unlock do nothing, even when a dim is still pending.
        /// </summary>
        Task<EventResponse> SessionChange(EventReaction reaction)
        {
            
            Setting setting = GetScreenLockBrightnessChangeSetting();
            DisplayControl displayControl = new DisplayControl();
            SessionChangeEventReaction sessionEvent = Serializer.Deserialize<SessionChangeEventReaction>(reaction.Parameter);
            Logger.Log(Logger.LogSeverity.Info, $"On SessionChange event: " + sessionEvent.WtsSessionValue);
            switch ((SessionChangeReason)sessionEvent.WtsSessionValue)
            {
                case SessionChangeReason.SessionLock:
                    if(setting.value == XMLOnOff.OFF.ToString())
                    {
                        break;
                    }
                    Logger.Log(Logger.LogSeverity.Info, "Screen Locked.");
                    // Locks are taken in the order rLock then hLock, the same order HookCallback
                    // and the unlock path use when they reach RecoverBrightness. Taking rLock
                    // again further down works because Monitor locks can be re-entered by the
                    // thread that holds them.
                    lock (rLock)
                    lock (hLock)
                    {

                        int dc = 0;
                        int ac = 0;
                        // If the current brightness can't be read, nothing is saved, dimmed or
                        // hooked, and the lock flag in the file stays unchanged.
                        if (displayControl.GetAllBrightness(ref dc, ref ac) == ErrorType.DEF_SUCCESS)
                        {
                            // The original values are saved with lock flag 1 before dimming, so
                            // any later restore path can put them back. For example, with DC 60
                            // and AC 80 the file holds "60 80 1" while both are set to 15.
                            WriteConfig(dc, ac, 1);//save the original brightness record before dim them down
                            ApplyMetricsData("BrightnessControl", "enabled", "screen:locked");
                            displayControl.SetAllBrightness(15, 15);//set min brightness before hook the mousemove
                            Logger.Log(Logger.LogSeverity.Info, $"Set Brightness to dim, original DC brightness={dc} Current AC brightness={ac}");
                            lock (rLock)
                            {
                                try
                                {
                                    // bRecovered is cleared before the hook starts, so a callback
                                    // that fires right away finds a dim to undo.
                                    bRecovered = false;
                                    hookDelegate = new CallbackDelegate(this.HookCallback);
                                    HookHelper.CallbackRegistry(hookDelegate);
                                    // StartHook runs on a separate thread so this event handler
                                    // can return its response without waiting for the hook.
                                    new Thread(() =>
                                    {
                                        HookHelper.StartHook(IntPtr.Zero, IntPtr.Zero, String.Empty, 0);
                                    }).Start();

                                    Logger.Log(Logger.LogSeverity.Info, "start Hook successful");
                                }
                                catch (Exception e)
                                {
                                    Logger.Log(Logger.LogSeverity.Warning, "StartHook exception:" + e.Message);
                                }
                            }
                        }

                    }
                    break;
                case SessionChangeReason.SessionUnlock:
                    // Unlock stops the hook and restores brightness only if neither an earlier
                    // unlock nor the hook callback has already done so.
                    if (setting.value == XMLOnOff.OFF.ToString())
                    {
                        break;
                    }
                    lock (rLock)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "Screen Unlocked.");
                        if (!bRecovered)
                        {
                            bRecovered = true;
                            HookHelper.StopHook(IntPtr.Zero, IntPtr.Zero, String.Empty, 0);
                            RecoverBrightness();
                        }
                        else
                        {
                            Logger.Log(Logger.LogSeverity.Info, "Has already been recovered, do nothing");
                        }
                    }
                    break;
                default:
                    break;
            }

            return Task.FromResult(
               new EventResponse
               {
                   KeepAliveMinutes = KeepAliveMins,
                   Data = String.Empty,
                   
               });
        }

        public async Task<EventResponse> OnDeviceChange(EventReaction reaction) => await DeviceChange(reaction);

        /// <summary>
        /// Acts only on machines that report port-switch capability. It calls
        /// NotifyPortSwitchAvailability when the interface class GUID matches, compared
        /// case-insensitively, and the event value is 32768.
        /// </summary>
        Task<EventResponse> DeviceChange(EventReaction reaction)
        {
            if (this.IsDisplayPortSwitchCapable)
            {
                DeviceChangeEventReaction deviceChangeEvent = Serializer.Deserialize<DeviceChangeEventReaction>(reaction.Parameter);
                Logger.Log(Logger.LogSeverity.Info, "On DeviceChange event" + deviceChangeEvent.DevInterfaceClassGuid);
                if (deviceChangeEvent.DevInterfaceClassGuid.ToLower() == "E6F07B5F-EE97-4a90-B076-33F57BF4EAA7".ToLower()
                    && deviceChangeEvent.DbtEventValue == 32768)
                {
                    Logger.Log(Logger.LogSeverity.Info, "External Monitor arrival event.");
                    DisplayControl displayControl = new DisplayControl();
                    displayControl.NotifyPortSwitchAvailability();
                }
            }
            
            return Task.FromResult(
               new EventResponse
               {
                   KeepAliveMinutes = KeepAliveMins,
                   Data = String.Empty
               });
        }
        
        /// <summary>
        /// Invoked when event PowerChangeEvent has been received from EventMessage
        /// </summary>
        /// <param name="eventReaction">The event content</param>
        public async Task<EventResponse> ResponseToPowerEvent(EventReaction eventReaction)
        {
            Logger.Log(Logger.LogSeverity.Info, "Receive event: PowerChange");
           
            return await Task.FromResult(
               new EventResponse
               {
                   KeepAliveMinutes = KeepAliveMins,
                   Data = String.Empty
               });
        }

        /// <summary>
        /// Turns the lock-screen switch off in the registry, but only if the key already exists,
        /// and then re-evaluates the event preference. The reply always has a keep-alive of 0, even
        /// when the registry step fails.
        /// </summary>
        public async Task<BrokerResponseTask> AppChanged(ContractRequest request,
                                                   Func<string, bool> intermediateResponseFunction,
                                                   CancellationToken cancellationToken)
        {
            try
            {
                using (var displayRegKey = Registry.CurrentUser.OpenSubKey(Constants.REG_KEY_DISPLAY, true))
                {
                    if (displayRegKey != null)
                    {
                        displayRegKey.SetValue(Constants.REG_SCREENLOCK_BRIGHTNESS_CHANGE_ENABLED, 0);
                        displayRegKey.Close();
                        IsSwitchOn = false;
                        OptInorOut();
                    }
                }
                Logger.Log(Logger.LogSeverity.Info, "Receive Companion uninstall");
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Warning, "AppChanged:" + e.Message);
            }
            var response = new BrokerResponseTask
            {
                ContractResponse = new ContractResponse { Response = new ResponseData { Data = string.Empty } },
                KeepAliveMinutes = 0,
                IsComplete = true
            };
            return response;
        }

        /// <summary>
        /// The capability query runs once and is cached in a nullable field, so later hardware
        /// changes are not seen for the lifetime of the instance.
        /// </summary>
        public bool IsDisplayPortSwitchCapable
        {
            get
            {
                if (!m_isDisplayPortSwitchCapable.HasValue)
                {
                    int nVal = 0;
                    m_isDisplayPortSwitchCapable = GetDisplayPortCapability(out nVal);
                }

                return m_isDisplayPortSwitchCapable.Value;
            }
        }

        bool? m_isDisplayPortSwitchCapable = null;
        const string DISPLAYPORT_REGPATH = @"SOFTWARE\Evritra\ImController\PluginData\GenericDisplayPlugin\DisplayPortSwitch";
        const string StopRecommendToast = "StopRecommendedToast";
        /// <summary>
        /// When the notification arguments contain "choice=open" (case-insensitive),
        /// StopRecommendedToast is set to 1, but only under a port-switch registry key that already
        /// exists, because the key is opened and not created. The reply text is always "Message
        /// action Received".
        /// </summary>
        public async Task<BrokerResponseTask> HandleMessageAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            var response = string.Empty;
            NotificationAction notificationAction = Serializer.Deserialize<NotificationAction>(request.Command.Parameter);
            if (notificationAction != null && notificationAction.NotificationArguments != null)
            {
                Logger.Log(Logger.LogSeverity.Info, notificationAction.NotificationArguments);

                RegistryKey key = Registry.CurrentUser.OpenSubKey(DISPLAYPORT_REGPATH, true);
                if (notificationAction.NotificationArguments.ToLower().Contains("choice=open"))
                {
                    Logger.Log(Logger.LogSeverity.Info, "User chose open from toast message");
                    if (key != null)
                    {
                        key.SetValue(StopRecommendToast, 1);
                    }
                }
            }
            else
            {
                response = "Notification argument is Null or empty";
                Logger.Log(Logger.LogSeverity.Info, response);
            }

            response = "Message action Received";
            Logger.Log(Logger.LogSeverity.Info, response);
            return new BrokerResponseTask(response, true, 100);
        }
    }
}
