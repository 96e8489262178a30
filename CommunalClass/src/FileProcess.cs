/*
 * Static helpers that write a stream to a file, open a file for reading, and report product
 * versions of .exe and .dll files. Failures become return values (false or "0") rather than
 * exceptions, except in ReadFile.
 */
using System;
using System.IO;

namespace CommunalClass
{
    public class FileProcess
    {
        public static bool WriteFile(string path, Stream stream)
        {
            try
            {
                // The existing file is removed first so that FileMode.CreateNew below does not
                // fail on it.
                if (File.Exists(path))
                    File.Delete(path);

                using (FileStream fs = new FileStream(path, FileMode.CreateNew))
                {
                    // The whole stream is written from its start.
                    Byte[] b = StreamConvert.StreamToBytes(stream);
                    fs.Write(b, 0, b.Length);
                    fs.Flush();
                    // The source stream is disposed here after a successful write, so the caller
                    // must not use it afterwards.
                    stream.Dispose();
                }
            }
            catch (Exception e)
            {
                LogsRecord.write("FileProcess_WriteFile error", e.ToString());
                // Any error, such as a locked file or a missing directory, is logged and reported
                // as false.
                return false;
            }
            return true;
        }

        public static Stream ReadFile(string path)
        {
            // FileMode.Open throws if the file is missing, and the caller owns the returned stream
            // and must dispose it.
            return new FileStream(path, FileMode.Open);
        }

        public static string getFileVersion(string filePath)
        {
            try
            {
                string retStr = "";
                // Only the top level of the directory is scanned, and ToLower makes the extension
                // test case-insensitive.
                string[] fileList = Directory.GetFiles(filePath);
                foreach (string file in fileList)
                {
                    string extention = Path.GetExtension(file).ToLower();
                    if (extention == ".exe" || extention == ".dll")
                    {
                        System.Diagnostics.FileVersionInfo f = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                        string fileName = Path.GetFileName(file);
                        if (retStr == "")
                            retStr = fileName + "|" + f.ProductVersion;
                        else
                            retStr = retStr + "#" + fileName + "|" + f.ProductVersion;
                    }
                }
                return retStr;
            }
            catch
            { }
            return "0";
        }

        public static string getOneFileVersion(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    System.Diagnostics.FileVersionInfo f = System.Diagnostics.FileVersionInfo.GetVersionInfo(filePath);

                    return f.ProductVersion;
                }
            }
            catch
            { }

            // A missing file and a read error both give "0".
            return "0";
        }
    }
}
