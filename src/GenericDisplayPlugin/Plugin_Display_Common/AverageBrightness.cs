/*
 * Tracks a time-weighted average of screen brightness while on battery, and passes registry change
 * notifications on to a waiting handle. The constructor loads earlier data from a registry
 * snapshot and a text record. It then starts a listener thread, which arms asynchronous registry
 * notifications on three keys and waits on four events, and a second thread that checks the date
 * once a minute. Brightness periods are kept as (brightness, seconds) pairs, timed by one
 * Stopwatch that runs only while isACSupported is 0. GetAverageBrightness blends these pairs with
 * totals from the text record, MonitorDate appends each finished day to the text file, and
 * SaveDataToReg stores the current day in the registry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Threading;
using System.Runtime.InteropServices;
using Display_Core;
using Evritra.Modern.Utilities.Services.Logging;
using System.Diagnostics;
namespace Plugin_Display_Common
{
    /// <summary>
    /// Owns the native event and registry-key handles, the two background threads and all
    /// brightness bookkeeping; RecordData worker threads, the date thread and outside callers all
    /// read and write these fields.
    /// </summary>
    class RegisterListener
    {
       
        /// <summary>
        /// Signalled by SetHandle after display-change and rotation notifications; if Set throws,
        /// it is set to null so later notifications skip it.
        /// </summary>
        public EventWaitHandle m_hNotify;
        private bool _signal;
        /// <summary>
        /// Auto-reset events created unsignalled; their order in EventHandles fixes the index that
        /// WaitForMultipleObjects returns for each.
        /// </summary>
        private IntPtr autoBrightEvent, rotationEvent, terminateEvent, metricsEvent;
        private IntPtr[] EventHandles;
        private int _regFilter;
        private Thread _thread;
        private Thread DateMonitor;

        /// <summary>
        /// Brightness level of the period now being timed; 0 means no period has a level, and the
        /// listener records brightness changes only while this is nonzero.
        /// </summary>
        private int CurrentBrightness;
        /// <summary>
        /// Sum of brightness times seconds over the kept lines of the text record, so that it can
        /// be divided by TotalDuration.
        /// </summary>
        private int TotalBrightness;
        /// <summary>
        /// Seconds summed over the kept lines of the text record.
        /// </summary>
        private int TotalDuration;
        /// <summary>
        /// Number of text-record lines accepted by ReadAverageTxt.
        /// </summary>
        private int TotalDays;
      
       

        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);
        [DllImport("Advapi32.dll")]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, int notifyFilter, IntPtr hEvent, bool asynchronous);
        /// <summary>
        /// Predefined root-key handle values, passed as UInt32 to RegOpenKey and RegOpenKeyEx.
        /// </summary>
        private static uint HKEY_CURRENT_USER = 0x80000001;
        private static uint HKEY_LOCAL_MACHINE = 0x80000002;
        /// <summary>
        /// These flags are ORed into _regFilter, so a change to a subkey name, attribute, value or
        /// security descriptor each fires the event.
        /// </summary>
        private static int REG_NOTIFY_CHANGE_NAME = 0x00000001;
        private static int REG_NOTIFY_CHANGE_ATTRIBUTES = 0x00000002;
        private static int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
        private static int REG_NOTIFY_CHANGE_SECURITY = 0x00000008;

        [DllImport("advapi32.dll")]
        static extern int RegOpenKey(UInt32 hKey, string lpSubKey, ref IntPtr phkResult);

        [DllImport("advapi32.dll")]
        static extern int RegOpenKeyEx(UInt32 hKey, string lpSubKey, RegOption dwOptions, RegSAM samDesired, ref IntPtr phkResult);

        [DllImport("advapi32.dll")]
        static extern int RegCreateKeyEx(UInt32 hKey, String lpSubKey, Int32 Reserved, String lpClass, RegOption dwOptions, RegSAM samDesired, ref Int32 lpSecurityAttributes, out UInt32 phkResult, out Int32 lpdwDisposition);



        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
        [DllImport("kernel32.dll")]
        private static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles, bool bWaitAll, uint dwMilliseconds);
        [DllImport("kernel32.dll")]
        private static extern bool SetEvent(IntPtr hEvent);
        /// <summary>
        /// Wait timeout meaning no timeout, so the listener blocks until one of its events is
        /// signalled.
        /// </summary>
        const uint INFINITE = 0xFFFFFFFF;

        private IntPtr mhCtrlNwKey = IntPtr.Zero;
        private IntPtr mhRotationNwKey = IntPtr.Zero;
        private IntPtr mhMetricsNwKey = IntPtr.Zero;
        /// <summary>
        /// -1 means no value has been read yet, so the first TabletMode reading, or its absence
        /// read as -1, decides whether the stored value is updated.
        /// </summary>
        private int isTabletMode = -1;
        /// <summary>
        /// 0 means on battery, and the Stopwatch times periods; 1 means not timing; -1 means not
        /// yet read. It is set from DisplayControl at start-up and later from the StatusChange
        /// registry value.
        /// </summary>
        private int isACSupported = -1;
       
        /// <summary>
        /// Day whose periods ChangeList holds; MonitorDate moves it forward after archiving that
        /// day.
        /// </summary>
        private DateTime CurrentDate=DateTime.Today;
        /// <summary>
        /// Each pair is (brightness, seconds on battery at that brightness) for CurrentDate.
        /// </summary>
        List<Tuple<int, int>> ChangeList = new List<Tuple<int, int>>();
        /// <summary>
        /// Times the current battery period; its elapsed seconds become the second item of each
        /// ChangeList pair.
        /// </summary>
        Stopwatch DurationWatcher = new Stopwatch();
        /// <summary>
        /// Stays empty if the folder lookup fails, and file operations on it then throw inside
        /// their callers' catch blocks.
        /// </summary>
        private string AverageRecordPath = string.Empty;
        /// <summary>
        /// Flags passed as dwOptions to RegOpenKeyEx and RegCreateKeyEx.
        /// </summary>
        [FlagsAttribute]
        public enum RegOption
        {
            NonVolatile=0,
            Volatile=1,
            CreateLink=2,
            BackupRestore=4,
            OpenLink=8
        }

        /// <summary>
        /// Access mask for opening keys; WOW64_64Key and WOW64_32Key pick the 64-bit or 32-bit
        /// registry view.
        /// </summary>
        [FlagsAttribute]
        public enum RegSAM
        {
            QueryValue = 1,
            SetValue = 2,
            CreateSubKey = 4,
            EnumerateSubKeys = 8,
            Notify = 16,
            CreateLink = 32,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            Read = 0x20019,
            Write = 0x20006,
            Execute = 0x20019,
            AllAccess = 0xf003f
        }

        /// <summary>
        /// Order matters: the record path is needed by InitAverageBrightness, and notifications are
        /// armed only on the listener thread afterwards, so the StatusChange value written during
        /// initialisation does not itself signal an event.
        /// </summary>
        public RegisterListener()
        {
            
           
            try 
            {
                // The folder is created first so that the later append and rewrite of the record
                // file have somewhere to go.
                AverageRecordPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Lenovo\ImController\PluginData\GenericDisplayPlugin";
                if (!System.IO.Directory.Exists(AverageRecordPath))
                {
                    System.IO.Directory.CreateDirectory(AverageRecordPath);
                }
                AverageRecordPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Lenovo\ImController\PluginData\GenericDisplayPlugin\AverageRecord.txt";
                
            }
            catch(Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception in locating AverageRecord :" + e.Message);
            }
            // Loads earlier averages and the current power state before any listener thread can
            // call RecordData.
            InitAverageBrightness();
            _signal = true;
            autoBrightEvent = CreateEvent(IntPtr.Zero, false, false, null);
            rotationEvent = CreateEvent(IntPtr.Zero, false, false, null);
            metricsEvent = CreateEvent(IntPtr.Zero, false, false, null);
            terminateEvent = CreateEvent(IntPtr.Zero, false, false, null);
            // Index 0 is display change, 1 rotation, 2 metrics and 3 terminate, matching the
            // dwEvent checks in StartListener.
            EventHandles = new IntPtr[] { autoBrightEvent, rotationEvent, metricsEvent, terminateEvent };
            _regFilter = REG_NOTIFY_CHANGE_NAME | REG_NOTIFY_CHANGE_ATTRIBUTES | REG_NOTIFY_CHANGE_LAST_SET | REG_NOTIFY_CHANGE_SECURITY;

            try 
            {
                // Creates the key if it is missing, so that RegOpenKey below can return a handle
                // for notification.
                Registry.CurrentUser.CreateSubKey(Constants.REG_KEY_DISPLAY_CHANGE).Close();
                RegOpenKey(HKEY_CURRENT_USER, Constants.REG_KEY_DISPLAY_CHANGE, ref mhCtrlNwKey);
                // The rotation key is read from the 64-bit view and the metrics key from the
                // 32-bit view.
                RegOpenKeyEx(HKEY_LOCAL_MACHINE, Constants.REG_KEY_ROTATION_ENABLED, RegOption.NonVolatile, RegSAM.WOW64_64Key | RegSAM.Read, ref mhRotationNwKey);
                RegOpenKeyEx(HKEY_LOCAL_MACHINE, Constants.REG_KEY_USERCHOICE, RegOption.NonVolatile, RegSAM.WOW64_32Key | RegSAM.Read, ref mhMetricsNwKey);
           
                
                // Listener and date monitor run on separate threads so that the infinite wait and
                // the one-minute sleep do not block the caller.
                _thread = new Thread(StartListener);
                _thread.Start();

                DateMonitor = new Thread(MonitorDate);
                DateMonitor.Start();
            }

            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception in start Listener:" + e.Message);
            }
        }

        /// <summary>
        /// Wakes the listener with index 3 so its loop ends; the date monitor thread keeps running.
        /// </summary>
        public void StopListener()
        {
            SetEvent(terminateEvent);
        }
       
        /// <summary>
        /// Each RegNotifyChangeKeyValue call reports a single change, so all three notifications
        /// are re-armed on every pass before waiting again.
        /// </summary>
        private void StartListener()
        {
            while (_signal)
            {
                try
                {
                    RegNotifyChangeKeyValue(mhCtrlNwKey, true, _regFilter, autoBrightEvent, true);
                    RegNotifyChangeKeyValue(mhRotationNwKey,
                                                 true,
                                                 _regFilter,
                                                 rotationEvent, true);

                    RegNotifyChangeKeyValue(mhMetricsNwKey, true, _regFilter, metricsEvent,true);

                    //wait notify
                    //Notify Auto Brightness Changed
                    uint dwEvent = WaitForMultipleObjects((uint)(EventHandles.Length), EventHandles, false, INFINITE);
                    // Display-change key: compares the power state and tablet mode stored there
                    // with the cached values.
                    if (dwEvent == 0)
                    {
                        using (var regTCKey = Registry.CurrentUser.OpenSubKey(Constants.REG_KEY_DISPLAY_CHANGE))
                        {
                            // Defaults to the cached state, so a missing StatusChange value counts
                            // as no power-source change.
                            int isSupported = this.isACSupported;
                            if (regTCKey != null)
                            {
                                object DataCtr = regTCKey.GetValue("StatusChange");

                                isSupported = DataCtr == null ? this.isACSupported : int.Parse(DataCtr.ToString());
                            }

                            int brightness = GetBrightness(false);
                            // The power source changed. isACSupported is updated before the worker
                            // starts, because RecordData reads it to decide whether to start or
                            // close a timed period.
                            if (isSupported != this.isACSupported) //ac - dc or dc-ac
                            {


                                this.isACSupported = isSupported;
                                Thread myThread = new Thread(new ParameterizedThreadStart(RecordData));
                                myThread.Start(brightness);                                                               
                            }
                            else
                            {
                                // A new level is recorded only on battery and only while a period
                                // has a level; RecordData then closes the old period and starts
                                // one at this brightness.
                                if (this.CurrentBrightness != 0 && brightness != this.CurrentBrightness && isACSupported==0) //brightness change
                                {
                                    Logger.Log(Logger.LogSeverity.Information, "Receive brightness change, start thread");
                                    Thread myThread = new Thread(new ParameterizedThreadStart(RecordData));
                                    myThread.Start(brightness);
                                }
                            }

                            // A missing TabletMode value is treated as -1.
                            isSupported = -1;
                            if (regTCKey != null)
                            {
                                object DataCtr = regTCKey.GetValue("TabletMode");

                                isSupported = DataCtr == null ? -1 : int.Parse(DataCtr.ToString());
                            }

                            // SetHandle runs in both branches, so every display-change
                            // notification signals m_hNotify; only the cached tablet mode differs.
                            if (isSupported != this.isTabletMode)
                            {
                                this.isTabletMode = isSupported;
                                SetHandle();
                            }
                            else
                            {                             
                                SetHandle();
                            }
                        }
                    }//Notify Rotation Changed
                    else if (dwEvent == 1)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Receive Notify Rotation");
                        // Rotation-key changes are only passed on to m_hNotify.
                        SetHandle();
                    }
                    //Metrics Changed

                    else if (dwEvent == 2)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Receive Metrics changed");
                        // Changes under the metrics key are handed to RequestResponder.
                        RequestResponder.Instance.OptInorOut();
                    }//Notify Terminate
                    else if (dwEvent == 3)
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Receive Notify Terminate");
                        // Clearing _signal as well as breaking stops the loop even if it were
                        // re-entered.
                        _signal = false;
                        break;
                    }
                }
                catch (Exception e)
                {
                    // A failed pass is logged and the loop re-arms and waits again.
                    Logger.Log(Logger.LogSeverity.Error, "Exception in WinProc Listener:" + e.Message);
                }

            }
            
        }

        /// <summary>
        /// Signals m_hNotify if one has been assigned; any exception disables further signalling by
        /// dropping the handle.
        /// </summary>
        private void SetHandle()
        {
            try
            {
                if (m_hNotify != null)
                {
                    m_hNotify.Set();
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception in SetHandle: " + e.Message);
                m_hNotify = null;
            }
        }

        /// <summary>
        /// Queries a new DisplayControl each call; when Supported is true it also stores the
        /// reported AC state in isACSupported.
        /// </summary>
        private int GetBrightness(bool Supported=false)
        {
            int uBrightness = 0; int ACSupported = 0;
            new DisplayControl().GetBrightness(out uBrightness, out ACSupported);
            if(Supported)
                this.isACSupported = ACSupported;
            return uBrightness;
        }


        /// <summary>
        /// ReadAverageReg runs first because it may append yesterday's snapshot to the text file,
        /// which ReadAverageTxt then folds into the totals. The power state is then written to
        /// StatusChange so the listener has a baseline to compare against.
        /// </summary>
        private void InitAverageBrightness()
        {
            try
            {
                ReadAverageReg();
                ReadAverageTxt();
                // This local shadows the field and is copied to it only on battery, where timing
                // begins at this level.
                int CurrentBrightness = GetBrightness(true);
                RegistryKey DataKey = Registry.CurrentUser.CreateSubKey(Constants.REG_KEY_DISPLAY_CHANGE);
                if (DataKey != null)
                {
                    DataKey.SetValue("StatusChange", this.isACSupported);
                    DataKey.Close();
                }
                if (this.isACSupported == 0)
                {
                    this.CurrentBrightness = CurrentBrightness;
                 
                    this.DurationWatcher.Start();
                }

            }

            catch (Exception e)
            {       
                Logger.Log(Logger.LogSeverity.Error, "InitAverageBrightness:" + e.Message);
            }
        }

  
        
        /// <summary>
        /// Runs on its own thread for each power or brightness event. Battery start opens a period
        /// and returns; a switch to AC closes the running period. Otherwise, after one second, if
        /// brightness still equals the value passed in, the running period is closed and, on
        /// battery, a new one starts at that level. Example: timed at 60 for 120 s, then a change
        /// to 40 adds (60, 121), because the sleep second is counted, and begins timing 40.
        /// </summary>
        private void RecordData(object brightness)
        {
            try
            {
                int iBrightness = (int)brightness;
                // Battery with no running period: a new period starts at the given level and the
                // settle check is skipped.
                if (isACSupported == 0 && DurationWatcher.IsRunning == false)
                {
                    Logger.Log(Logger.LogSeverity.Information,"AC to DC");
                    DurationWatcher.Reset();
                    CurrentBrightness = iBrightness;
                    DurationWatcher.Start();
                    return;
                }
                else if (isACSupported == 1 && DurationWatcher.IsRunning == true)
                {
                    Logger.Log(Logger.LogSeverity.Information,"DC TO AC");
                    DurationWatcher.Stop();
                    int iDuration = (int)DurationWatcher.Elapsed.TotalSeconds;                  
                    ChangeList.Add(Tuple.Create(CurrentBrightness, iDuration));
                    Logger.Log(Logger.LogSeverity.Information, "Brightness change ,write it to List:brightness:" + CurrentBrightness + " duration:" + iDuration);
                    CurrentBrightness = 0;

                }
                // Lets the brightness settle; if it has moved again, this thread records nothing
                // and a newer worker handles the final level.
                Thread.Sleep(1000);
                if (iBrightness == GetBrightness(false))
                {
                    if (DurationWatcher.IsRunning == true)
                    {
                        DurationWatcher.Stop();
                        int iDuration = (int)DurationWatcher.Elapsed.TotalSeconds;
                        ChangeList.Add(Tuple.Create(CurrentBrightness, iDuration));
                        Logger.Log(Logger.LogSeverity.Information, "Brightness change ,write it to List:brightness:" + CurrentBrightness + " duration:" + iDuration);
                        CurrentBrightness = 0;
                    }
                    if (isACSupported == 0)
                    {
                        DurationWatcher.Reset();
                        CurrentBrightness = iBrightness;
                        DurationWatcher.Start();
                    }
                }
              
            }

            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception in RecordData: " + e.Message);
            }
        }

        /// <summary>
        /// Appends one line, "average seconds yyyy-MM-dd", by opening or creating the file and
        /// seeking to its end.
        /// </summary>
        private void WriteAverageTxt(int average, int duration,DateTime date)
        {
            using (FileStream fsWrite = new FileStream(AverageRecordPath, FileMode.OpenOrCreate, FileAccess.Write))
            using (StreamWriter sw = new StreamWriter(fsWrite))
            {
                sw.BaseStream.Seek(0, SeekOrigin.End);//append to the end of the file
                sw.WriteLine(average + " " + duration+" "+ date.ToString("yyyy-MM-dd")); 
                sw.Close();
                fsWrite.Close();
            }                      
        
        }

    

        /// <summary>
        /// Keeps lines whose date is within 30 days of today in either direction, drops exact
        /// duplicate lines, adds the kept lines to the totals and rewrites the file with only them.
        /// Example: "50 3600 &lt;date&gt;" adds 180000 to TotalBrightness and 3600 to
        /// TotalDuration. A line with fewer than three words throws, and the catch then skips the
        /// rewrite.
        /// </summary>
        private void ReadAverageTxt()
        {
            try
            {
                List<string> ContentList = new List<string>(File.ReadAllLines(AverageRecordPath));
                List<string> ValidList = new List<string>();
                for (int i = 0; i < ContentList.Count; i++)
                {
                    var words = ContentList[i].Split(' ');
                    // An empty date field counts as today, so the line is kept.
                    DateTime ValidDate = words[2] == string.Empty ? DateTime.Today : DateTime.Parse(words[2]);
                    if ((DateTime.Today - ValidDate).Duration().Days < 30 && ValidList.Contains(ContentList[i]) == false)
                    {
                        ValidList.Add(ContentList[i]);
                        TotalBrightness += Convert.ToInt32(words[0]) * Convert.ToInt32(words[1]);
                        TotalDuration += Convert.ToInt32(words[1]);
                        TotalDays++;
                    }
                   
                }
                File.WriteAllLines(AverageRecordPath, ValidList.ToArray());
                Logger.Log(Logger.LogSeverity.Information, "Read old days' info from Txt: total brightness:" + TotalBrightness + " totalduration:" + TotalDuration + " totaldays:" + TotalDays);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception in ReadAverageTxt:" + e.Message);
            }
        }

        /// <summary>
        /// Reads the snapshot saved by SaveDataToReg. If it is dated before today it is archived to
        /// the text file; otherwise it is resumed as one pair in ChangeList. Missing values default
        /// to 0 and today.
        /// </summary>
        private void ReadAverageReg()
        {
            try
            {
                using (var AverageData = Registry.CurrentUser.OpenSubKey(@"Software\evritra\imcontroller\plugindata\GenericDisplayPlugin\Average"))
                {
                    if (AverageData != null)
                    {
                        object data = AverageData.GetValue("AverageBrightness");
                        object data2 = AverageData.GetValue("Duration");
                        object date = AverageData.GetValue("DateTime");
                        int iaverage = data == null ? 0 : Convert.ToInt32(data.ToString());
                        int iduration = data2 == null ? 0 : Convert.ToInt32(data2.ToString());
                        DateTime datatime = date == null ? DateTime.Today : DateTime.Parse(date.ToString());
                        if (datatime < DateTime.Today)
                        {
                            WriteAverageTxt(iaverage, iduration, datatime);
                            Logger.Log(Logger.LogSeverity.Information, "Read Reg, Old day's info, write it to Txt: brightness:" + iaverage + " duration:" + iduration + " date:" + datatime.ToString("yyyy-MM-dd"));

                        }
                        else
                        {
                            ChangeList.Add(Tuple.Create(iaverage, iduration));
                            Logger.Log(Logger.LogSeverity.Information, "Read Reg, Same day,write it to List:brightness:" + iaverage + " duration:" + iduration + " date:" + datatime.ToString("yyyy-MM-dd"));
                        }
                        AverageData.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception in ReadAverageReg:" + e.Message);
            }
        }
        /// <summary>
        /// Closes the running period into ChangeList and, on battery, restarts timing at the same
        /// CurrentBrightness. It then divides the summed brightness-seconds of today and the record
        /// by the summed seconds. Example: pairs (60,100) and (40,300) with empty totals give 18000
        /// / 400 = 45; integer division truncates. With no seconds at all it returns
        /// CurrentBrightness. The method returns 0, or 1 after an exception, leaving Average
        /// unchanged.
        /// </summary>
        public int GetAverageBrightness(ref int Average)
        {
            try
            {

                if (DurationWatcher.IsRunning == true)
                {

                    DurationWatcher.Stop();
                    int iDuration = (int)DurationWatcher.Elapsed.TotalSeconds;
                    ChangeList.Add(Tuple.Create(CurrentBrightness, iDuration));
                    Logger.Log(Logger.LogSeverity.Information, "GetAverageBrightness:" + CurrentBrightness + " duration:" + iDuration);
                }
                if (isACSupported == 0)
                {
                    DurationWatcher.Reset();
                    DurationWatcher.Start();
                }
                
                int duration = 0;
                int BrightnessTotal = 0;
             
                    for (int i = 0; i < ChangeList.Count; i++)
                    {
                        BrightnessTotal += ChangeList[i].Item1 * ChangeList[i].Item2;
                        duration += ChangeList[i].Item2;
                    }

                    if ((duration + TotalDuration) > 0)
                    {
                        Average = (BrightnessTotal + TotalBrightness) / (duration + TotalDuration);

                    }
                    else
                    {
                        Average = CurrentBrightness;
                    }
                return 0;
               
            }
            catch(Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, e.Message);
                return 1;
            }

        }
        /// <summary>
        /// Closes the running period, reduces today's pairs to one average and duration (which
        /// clears ChangeList) and stores them under CurrentDate, so ReadAverageReg can resume or
        /// archive them on the next start. The Stopwatch is not restarted.
        /// </summary>
        public void SaveDataToReg()
        {
            int iAverage = 0;
            int iDuration = 0;
            try
            {              
                if (DurationWatcher.IsRunning == true)
                {
                    DurationWatcher.Stop();
                    int RecentDuration = (int)DurationWatcher.Elapsed.TotalSeconds;
                    ChangeList.Add(Tuple.Create(CurrentBrightness, RecentDuration));
                    Logger.Log(Logger.LogSeverity.Information, "SaveDatatoReg:last record:" + CurrentBrightness + " Duration:" + RecentDuration);
                }

                GetTodayData(ref iAverage, ref iDuration);

                using (var WriteAverageBrightness = Registry.CurrentUser.CreateSubKey(@"Software\evritra\imcontroller\plugindata\GenericDisplayPlugin\Average"))
                {
                    if (WriteAverageBrightness != null)
                    {
                        WriteAverageBrightness.SetValue("AverageBrightness", iAverage.ToString());
                        WriteAverageBrightness.SetValue("Duration", iDuration.ToString());
                        WriteAverageBrightness.SetValue("DateTime", CurrentDate.ToString("yyyy-MM-dd"));
                        WriteAverageBrightness.Close();
                        Logger.Log(Logger.LogSeverity.Information, "Sleep or Shutdown,save data to Reg: " + "AverageBrightness:" + iAverage + " Duration:" + iDuration + " DateTime" + CurrentDate.ToString("yyyy-MM-dd"));
                    }
                     // Ends the date thread, so no further day rollovers are archived by this
                     // instance.
                     DateMonitor.Abort();             
                }
            }
            catch(Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception in SaveDataToReg:" + e.Message);
            }
           
        }

        /// <summary>
        /// Returns the seconds-weighted average of ChangeList, or 0 if no seconds were recorded,
        /// plus the total seconds. It then clears the list so each pair is counted only once.
        /// </summary>
        private void GetTodayData(ref int Brightness, ref int Duration)
        {
            int duration=0;
            int BrightnessTotal=0;

            for (int i = 0; i < ChangeList.Count; i++)
            {
                BrightnessTotal += ChangeList[i].Item1 * ChangeList[i].Item2;
                duration += ChangeList[i].Item2;
            }

            Brightness = duration == 0 ? 0 : BrightnessTotal / duration;
            Duration = duration;
            ChangeList.Clear();
        }

        /// <summary>
        /// Polls every 60 seconds. On a new date it closes the running period, restarts timing on
        /// battery at the same level, and appends the finished day to the text file under the old
        /// date before moving CurrentDate forward. The archived day is not added to TotalBrightness
        /// or TotalDuration here, so it enters averages only when ReadAverageTxt next runs.
        /// </summary>
        private void MonitorDate() //wait for next day come
        {
          
            while (true)
            {
                Thread.Sleep(60000);
                try
                {
                    if (CurrentDate != DateTime.Today) //across days, save average data of yesterday, update current date
                    {
                        if (DurationWatcher.IsRunning == true)
                        {                           
                            DurationWatcher.Stop();
                            int RecentDuration = (int)DurationWatcher.Elapsed.TotalSeconds;
                            ChangeList.Add(Tuple.Create(CurrentBrightness, RecentDuration));

                        }
                        if (isACSupported == 0)
                        {
                            DurationWatcher.Reset();
                            DurationWatcher.Start();
                        }

                        int iAverage = 0;
                        int iDuration = 0;
                        GetTodayData(ref iAverage, ref iDuration);
                        WriteAverageTxt(iAverage, iDuration, CurrentDate);
                        Logger.Log(Logger.LogSeverity.Information, "Current Day overs, write today's data to Txt:brightness:"+iAverage+" Duration:"+iDuration+" DateTime"+ CurrentDate.ToString("yyyy-MM-dd") );
                        CurrentDate = DateTime.Today;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(Logger.LogSeverity.Error, "exception in MonitorDate:"+e.Message);
                }

            }
        }
        

        
      
    }
}
