/*
 * Gzip helpers over streams, used by stringCoding's response builders to compress bodies. Both
 * methods consume and close the stream they are given, and return a new MemoryStream rewound to
 * position 0 so callers can read it from the start. Failures are logged to the zipClass daily log
 * and rethrown. The exception is an out-of-memory error during compression, which is rethrown
 * without a log entry.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace CommunalClass
{
    public class zipClass
    {
        /// <summary>
        /// Gzip解壓縮
        /// </summary>
        /// <param name="sourceStream">要解壓縮的Stream</param>
        /// <exception cref="Exception">解壓縮中程式發生錯誤</exception>
        public static Stream Decompress(Stream sourceStream)
        {
            try
            {
                // Rewinds first, so data the caller has just written is read from its start.
                sourceStream.Position = 0;
                // leaveOpen is true, so closing the gzip stream does not close the source; the
                // source is closed explicitly further down instead.
                GZipStream gZipStream = new GZipStream(sourceStream, CompressionMode.Decompress, true);

                // Reads in 1024-byte chunks until Read returns 0, which marks the end of the
                // decompressed data.
                byte[] bytes = new byte[1024];
                int count;
                MemoryStream memoryStream = new MemoryStream();
                count = gZipStream.Read(bytes, 0, bytes.Length);
                while (count > 0)
                {
                    memoryStream.Write(bytes, 0, count);
                    count = gZipStream.Read(bytes, 0, bytes.Length);
                }
                gZipStream.Close(); gZipStream.Dispose();
                sourceStream.Close(); sourceStream.Dispose();
                memoryStream.Position = 0;
                return memoryStream;
            }
            catch (Exception ex)
            {
                LogsRecord.write("zipClass", ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Gzip壓縮
        /// </summary>
        /// <param name="sourceStream">要壓縮的Stream</param>
        /// <exception cref="Exception">壓縮中程式發生錯誤</exception>
        public static Stream Compress(Stream sourceStream)
        {
            try
            {
                byte[] bytes = StreamConvert.StreamToBytes(sourceStream);
                sourceStream.Close(); sourceStream.Dispose();

                MemoryStream msStream = new MemoryStream();
                // leaveOpen keeps msStream usable after the gzip stream is closed. Closing is what
                // writes the gzip trailer, so it must happen before the rewind and the return.
                GZipStream gZipStream = new GZipStream(msStream, CompressionMode.Compress, true);
                gZipStream.Write(bytes, 0, bytes.Length);
                gZipStream.Close(); gZipStream.Dispose();
                msStream.Position = 0;
                return msStream;
            }
            catch (OutOfMemoryException ex)
            {
                // Out-of-memory errors are rethrown here without a write to the log.
                throw ex; //直接復原process 不用記錄
            }
            catch (Exception ex)
            {
                LogsRecord.write("zipClass", ex.ToString());
                throw;
            }
        }
    }
}
