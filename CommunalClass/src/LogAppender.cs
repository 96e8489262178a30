/*
 * Sends log records as UDP datagrams to a listener on the loopback address, port 34567. Write
 * fills a per-thread NetLogRecord and serializes it through StreamConvert.ObjectToStream.
 * TransmitPacket then has BuildSendPack copy it into a per-thread 8192-byte buffer behind an
 * 8-byte header, which is a 4-byte id followed by a 4-byte total length. The static constructor
 * connects the single shared socket before any Write runs. The sequence counter is process-wide
 * and incremented atomically. A record whose packet would exceed the buffer is dropped without any
 * error reaching the caller.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
namespace CommunalClass
{
    public static class LogAppender
    {
        private static UdpClient _UdpClient = new UdpClient();
        /// <summary>
        /// Starts at -1 so that Interlocked.Increment hands out 0 to the first record, and each
        /// later record gets a unique, increasing number across all threads.
        /// </summary>
        private static long _Sequeuece = (-1);
        private static String _ProcessName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        /// <summary>
        /// These three fields are per thread, so concurrent Write calls each fill and send their
        /// own record and buffer. They start as null or 0 on every thread and are created lazily in
        /// Write and BuildSendPack.
        /// </summary>
        [ThreadStatic]
        private static NetLogRecord LogRecord = null;
        [ThreadStatic]
        private static Int32 SendLength = 0;
        [ThreadStatic]
        private static byte[] SendBytes = null;
        private static BinaryFormatter bfm = new BinaryFormatter();
        private const int HEAD_PACK_SIZE = 8;
        private const int MAX_PACK_SIZE = 8192;
        static LogAppender()
        {
            // Connecting a UDP socket only fixes the default remote endpoint, so later Send calls
            // need no address and no listener has to exist yet.
            _UdpClient.Connect(IPAddress.Loopback, 34567);
            _UdpClient.Client.DontFragment = true;
            // Raises the socket send buffer to 128 KiB, which lets bursts of logging queue up
            // before sends would block.
            _UdpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 131072);
        }
        private static Stream ObjectToStream(Object obj) {
            Stream stream = new MemoryStream();
            try {
                bfm.Serialize(stream, obj);
            }
            catch (Exception) {
                stream = null;
            }
            return stream;
        }
        private static Boolean BuildSendPack(int Tid, Stream sendStream)
        {
            try
            {
                if (SendBytes == null) SendBytes = new byte[MAX_PACK_SIZE];
                // The length field counts the header too. For example, a 500-byte serialized
                // record gives 508, and any record over 8184 bytes makes this exceed 8192 and
                // returns false.
                SendLength = (int)sendStream.Length + HEAD_PACK_SIZE;
                if (SendLength > SendBytes.Length) return false;
                BitConverter.GetBytes(Tid).CopyTo(SendBytes, 0);
                BitConverter.GetBytes(SendLength).CopyTo(SendBytes, 4);
                // Rewinds so the copy starts at the first serialized byte wherever the stream was
                // left.
                sendStream.Position = 0;
                sendStream.Read(SendBytes, HEAD_PACK_SIZE, (int)sendStream.Length);
            }
            catch (Exception) {
                return false;
            }
            return true;
        }
        private static void TransmitPacket(int TID, Stream Data)
        {
            if (BuildSendPack(TID, Data))
            {
                // Sends only SendLength bytes, because the reused buffer still holds bytes from
                // longer earlier packets past that point.
                _UdpClient.Send(SendBytes, SendLength);
            }
        }
        #region Interface Method
        public static void Write(string logName, string content, LogLevel Level) {
            // Reuses this thread's record, so each call overwrites every field before serializing.
            if (LogRecord == null) LogRecord = new NetLogRecord();
            LogRecord.Sequeuece = Interlocked.Increment(ref _Sequeuece);
            LogRecord.ThreadID = Thread.CurrentThread.ManagedThreadId;
            LogRecord.TimeStamp = DateTime.Now;
            LogRecord.ProcessName = _ProcessName;
            LogRecord.LogName = logName;
            LogRecord.Content = content;
            LogRecord.Level = Level;
            // If serialization throws, StreamConvert logs the error and returns an empty stream.
            // That stream still goes out as an 8-byte header-only packet.
            Stream stream = StreamConvert.ObjectToStream(LogRecord, false);
            if (stream != null)
            {
                try
                {
                    TransmitPacket(HEAD_PACK_SIZE, stream);
                }
                finally
                {
                    // Disposes in finally so the stream is released even when the send throws.
                    stream.Dispose();
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Marked serializable because BinaryFormatter refuses types without this attribute.
    /// </summary>
    [Serializable]
    public class NetLogRecord
    {
        public LogLevel Level;
        public long Sequeuece;
        public int ThreadID;
        public DateTime TimeStamp;
        public string ProcessName;
        public string LogName;
        public string Content;
    }
}
