/*
 * Buffers timestamped log lines in memory and writes them to a debug text file under local
 * application data from one background task. WriteLog queues a line while isWriteLog is true and
 * starts the writer task on its first such call. The task loops forever, writing and flushing the
 * oldest entry and then removing it, and waits 100 ms whenever the list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Plugin_Display_Common
{
    public class LogHelper
    {
        /// <summary>
        /// Logging is off by default; while this is false, WriteLog neither buffers a line nor
        /// starts the writer.
        /// </summary>
        public static bool isWriteLog = false;
        public static Task m_Task = null;
        /// <summary>
        /// Index 0 is the oldest pending line.
        /// </summary>
        private static List<string> m_Data = new List<string>();
        public static void WriteLog(string strLogContent)
        {
            if (isWriteLog)
            {
                // Null or empty content is not queued, but the call can still start the writer.
                if (!String.IsNullOrEmpty(strLogContent))
                    lock (m_Data)
                        m_Data.Add(DateTime.Now.ToString("MMdd,HH:mm:ss_fff") + "\t" + strLogContent);

                if (m_Task == null)
                {
                    m_Task = Task.Run(async () =>
                    {
                        try
                        {
                            string folderPath = System.Environment.GetFolderPath(
               Environment.SpecialFolder.LocalApplicationData) + @"\Lenovo\ImController\PluginData\GenericDisplayPlugin";
                            if (!Directory.Exists(folderPath))
                                Directory.CreateDirectory(folderPath);
                            // Opened in append mode, so lines from earlier runs stay in the file.
                            StreamWriter _stream = new StreamWriter(folderPath + "\\DisplayDebugLog.txt", true);
                            while (true)
                            {
                                if (m_Data.Count > 0)
                                {
                                    string strLog;
                                    // The head is read under the lock but removed only after the
                                    // write and flush, so a line stays queued until it reaches the
                                    // file.
                                    lock (m_Data)
                                        strLog = m_Data[0];
                                    _stream.WriteLine(strLog);
                                    _stream.Flush();
                                    lock (m_Data)
                                        m_Data.RemoveAt(0);
                                }
                                else
                                    await Task.Delay(100);
                            }
                        }
                        catch { }
                    });
                }
            }
        }
    }
}
