/*
 * Declares two enums for debug output mode and message severity, and a log writer that appends to
 * per-name daily text files in a Log folder under the application base directory. The writer takes
 * a shared lock and makes sure the folder exists. It then hands the path and text to
 * txtFileProcess.writeLog with date rollover on, which adds the timestamp and the date suffix.
 */
using System.Timers;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace CommunalClass
{
    public enum DebugType //除錯輸出方式
    {
        Both,    //兩者皆是
        LogOnly, //只在log輸出
        MsgOnly, //只在MessageBox輸出
        None     //都不輸出
    }
    public enum LogLevel
    {
        //
        // 摘要:
        //     Fatal 訊息。這表示嚴重錯誤。應用程式可能需要中止這個類別的訊息。
        Fatal,
        //
        // 摘要:
        //     Error 訊息。這表示其他執行錯誤或條件。
        Error,
        //
        // 摘要:
        //     Warning 訊息。這表示可能是錯誤前的狀態。
        Warn,
        //
        // 摘要:
        //     Informational 訊息。可用作注解訊息。
        Info,
        //
        // 摘要:
        //     除錯訊息。
        Debug,
        //
        // 摘要:
        //     追蹤訊息。這個等級實際上會比除錯更低。它最接近於「是的，我清楚知道程式都做了什麼」的狀態。
        Trace
    }

    public class LogsRecord
    {
        /// <summary>
        /// Static, so one lock covers every LogsRecord.write call in this process; other processes
        /// writing the same files are not coordinated by it.
        /// </summary>
        private static object writeLock = new object();

        /// <summary>
        /// 寫入log：程式目錄下的Log資料夾，每個logName每天一個檔案
        /// </summary>
        public static void write(string logName, string content)
        {
            string logPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Log");
            lock (writeLock) //多個執行緒同時寫入
            {
                Directory.CreateDirectory(logPath);
                txtFileProcess.writeLog(Path.Combine(logPath, logName + ".txt"), content, true);
            }
        }
    }
}
