/*
 * Saves objects as files named after a caller-given name plus ".osc" in the application base
 * directory, and loads them back. save serializes through StreamConvert.ObjectToStream, optionally
 * compressed, and copies the result to the file in chunks of at most 8192 bytes. Loading goes from
 * getSaved through getFilePath to getSavedByPath and then StreamConvert.StreamToObject, so a load
 * must use the same compress flag as the save. Load failures never throw: getSavedByPath returns a
 * message string, and getObjectFromStream returns null.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
namespace CommunalClass
{
    public class ObjectSaveClass
    {
        /// <summary>
        /// Object 序列化保存
        /// <para>
        /// <blockquote>无保护措施，一有异常就抛出</blockquote>
        /// </para>
        /// <para>
        /// obj 要保存的对象
        /// </para>
        /// 保存名字，尽量具有字面意思，会保存在指定目录，无扩展名，扩展名将被附加
        /// </summary>
        /// <param name="saveName">保存的名称，以此名称作为文件名保存</param>
        /// <param name="obj"></param>
        public static void save(object obj, string saveName)
        {
            // Defaults to uncompressed, which matches the one-argument getSaved.
            save(obj, saveName, false);
        }
        static BinaryFormatter bfm = new BinaryFormatter();
        public static void save(object obj, string saveName, bool compress)
        {
            string savePath = getFilePath(saveName);
            // The old file is deleted first because OpenOrCreate does not truncate, so a shorter
            // new file would otherwise keep stale trailing bytes.
            if (File.Exists(savePath)) File.Delete(savePath);
            using (FileStream fs = new FileStream(savePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                int BuffSize = 8192;
                // If serialization fails, this is an empty stream, so the loop never runs and an
                // empty file is written.
                Stream smSerObj = StreamConvert.ObjectToStream(obj, compress);
                Int64 readIndex = 0;
                Byte[] buffData = null;
                while (readIndex < smSerObj.Length)
                {
                    // Takes full 8192-byte chunks and then the remainder. For example, 20000 bytes
                    // are written as 8192, 8192 and 3616.
                    if ((smSerObj.Length - readIndex) < BuffSize)
                        buffData = new byte[smSerObj.Length - readIndex];
                    else
                        buffData = new byte[BuffSize];
                    smSerObj.Read(buffData, 0, buffData.Length);
                    fs.Write(buffData, 0, buffData.Length);
                    readIndex += buffData.Length;
                }
                fs.Flush();
                //释放资源，由于using 语法，则使用 finally 保证资源释放
            }
        }

        public static object getSaved(string saveName)
        {
            string path = getFilePath(saveName);
            return getSavedByPath(path);
        }
        public static object getSaved(string saveName, bool compress)
        {
            string path = getFilePath(saveName);
            return getSavedByPath(path, compress);
        }
        public static object getSavedByPath(string path)
        {
            return getSavedByPath(path, false);
        }
        public static object getSavedByPath(string path, bool compress)
        {
            if (File.Exists(path))
            {
                try {
                    using (FileStream fs = new FileStream(path, FileMode.Open))
                    {
                        // The two-argument StreamToObject disposes the stream itself. An empty
                        // file comes back as a new empty DataTable.
                        object ans = StreamConvert.StreamToObject(fs, compress);
                        fs.Close();
                        fs.Dispose();
                        return ans;
                    }
                }
                catch { }
            }
            // Returned both for a missing file and for any read or deserialize exception, so
            // callers must check the result's type.
            return "Get this object failed, maybe it is not exist.";
        }
        public static object getObjectFromStream(Stream stream)
        {
            object obj = null;
            try
            {
                // Uses this class's own formatter with no decompression. The stream is closed only
                // when deserializing succeeds, and on failure null is returned.
                obj = bfm.Deserialize(stream);
                stream.Close();
                stream.Dispose();
            }
            catch
            { }
            return obj;
        }

        private static string getFilePath(string saveName)
        {
            // Resolves against the application base directory rather than the current working
            // directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, saveName + ".osc");
        }
    }
}
