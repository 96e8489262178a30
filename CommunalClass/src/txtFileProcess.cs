/*
 * Text file writers. One appends a timestamped line to a log file whose name can carry the current
 * date. The other two write or append raw content, either in UTF-8 or in a caller-chosen encoding.
 * Log writing swallows every error silently, while the raw writers report failures through
 * LogsRecord.write.
 */
using System;
namespace CommunalClass
{
	public class txtFileProcess
	{
        //存日誌檔案
        public static void writeLog(string FilePath, string content, bool autoByDate)
        {
            // The stamp carries month and day but no year; with date rollover on, the full date
            // appears only in the file name.
            string WriteTime = "[" + DateTime.Now.ToString("MM-dd HH:mm:ss") + "] ";
            string editContent = WriteTime + content + "\r\n";
            if (autoByDate)
                FilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FilePath), System.IO.Path.GetFileName(FilePath).ToLower().Replace(".txt", DateTime.Now.ToString("yyyyMMdd") + ".txt"));
            try
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(FilePath, true, System.Text.Encoding.UTF8)) //檔案存在顯示附加寫入
                {
                    sw.Write(editContent);
                    sw.Close();
                }
            }
            catch { }
        }

        //直接將指定的內容存為txt檔案
        public static void writeTextFile(string FilePath, string content, bool append)
        {
            try
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(FilePath, append, System.Text.Encoding.UTF8))
                {
                    sw.Write(content);
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures go to the writeTextFile daily log and are not passed on to the caller.
                LogsRecord.write("writeTextFile", ex.ToString());
            }
        }

        //直接將指定的內容存為txt檔案
        public static void writeTextFile(string FilePath, string content, bool append, System.Text.Encoding encode)
        {
            try
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(FilePath, append, encode))
                {
                    sw.Write(content);
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                LogsRecord.write("writeTextFile", ex.ToString());
            }
        }
    }
}
