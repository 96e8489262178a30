/*
 * Process helpers for a Windows Forms app: a wait that keeps pumping window messages, and a check
 * for another live copy of the same executable that can also kill that copy.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace CommunalClass
{
    public class thread
    {
        /// <summary>
        /// 延遲指定的時間，期間持續處理視窗訊息
        /// </summary>
        /// <param name="minisecond">指定的時間 1000表示1秒</param>
        public static void Delay(int minisecond)
        {
            DateTime start = DateTime.Now;
            // Loops instead of sleeping and calls DoEvents on each pass, so the UI keeps handling
            // input. The test is strictly greater, so a zero or negative delay still makes one
            // pass.
            while (true)
            {
                Application.DoEvents();
                TimeSpan span = DateTime.Now.Subtract(start);
                if (span.TotalMilliseconds > minisecond)
                    return;
            }
        }

        /// <summary>
        /// 判斷應用程式是否正在運行
        /// </summary>
        /// <returns></returns>
        public static bool isRunning(bool killExistProcess)
        {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);
            foreach (Process process in processes)
            {
                if (process.Id != current.Id)
                {
                    // A name match alone could catch a different program with the same name, so
                    // the full executable path must match too. The first match returns true, so at
                    // most one other copy is killed.
                    if (process.MainModule.FileName == current.MainModule.FileName)
                    {
                        if (killExistProcess)//刪除正在執行的process，以確保單一process執行
                            process.Kill();
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
