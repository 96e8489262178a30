/*
 * Carves one shared byte array into equal, non-overlapping slices for SocketAsyncEventArgs, handed
 * out in order from offset zero; InitBuffer must run before the first SetBuffer.
 */
using System.Net.Sockets;

namespace DordaTec
{
    /// <summary>
    /// 公共的缓存池：一整块缓存，按 bufferSize 分给每个 SocketAsyncEventArgs
    /// </summary>
    internal class BufferManager
    {
        private int totalBytes;
        private int bufferSize;
        private int currentIndex = 0;
        private byte[] buffer;

        internal BufferManager(int totalBytes, int bufferSize)
        {
            this.totalBytes = totalBytes;
            this.bufferSize = bufferSize;
        }

        /// <summary>
        /// 分配整块缓存
        /// </summary>
        internal void InitBuffer()
        {
            buffer = new byte[totalBytes];
        }

        /// <summary>
        /// 分给args下一段缓存，用完返回false
        /// </summary>
        internal bool SetBuffer(SocketAsyncEventArgs args)
        {
            // A slice that would run past the end is refused. With 4096 total and 1024 each,
            // offsets 0, 1024, 2048 and 3072 succeed, and a fifth call returns false.
            if (currentIndex + bufferSize > totalBytes) return false;
            args.SetBuffer(buffer, currentIndex, bufferSize);
            currentIndex += bufferSize;
            return true;
        }
    }
}
