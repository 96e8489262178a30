/*
 * Decompresses a GZip stream into a new MemoryStream rewound to position 0, returning null if any
 * step throws.
 */
using System.IO.Compression;
using System.IO;

namespace DordaTec
{
    public class clsZip
    {
        /// <summary>
        /// 解压
        /// </summary>
        /// <param name="sourceStream">输入数据流</param>
        /// <returns>返回null 表示失败</returns>
        public static System.IO.Stream Decompress(Stream sourceStream)
        {
            try
            {
                // The source must support seeking and Length; its whole content is first copied
                // into a private buffer.
                sourceStream.Seek(0, SeekOrigin.Begin);
                byte[] bt = new byte[sourceStream.Length];
                sourceStream.Position = 0;
                for (int got = 0, n = 1; n > 0 && got < bt.Length; got += n) n = sourceStream.Read(bt, got, bt.Length - got);

                MemoryStream memerySr = new MemoryStream();
                memerySr.Write(bt, 0, bt.Length);
                memerySr.Position = 0;
                // leaveOpen is true, so memerySr is closed separately below.
                GZipStream zipStream = new GZipStream(memerySr, CompressionMode.Decompress, true); // 将指定的流解压缩。 
                byte[] buffer = new byte[1024];
                MemoryStream tOut = new MemoryStream();
                // Reads in 1024-byte chunks until Read returns 0.
                int bytesRead = zipStream.Read(buffer, 0, buffer.Length); // 从文件中读取数据，将其写入一个内存的输出流。 
                while (bytesRead > 0)
                {
                    tOut.Write(buffer, 0, bytesRead);
                    bytesRead = zipStream.Read(buffer, 0, buffer.Length);
                }
                zipStream.Close();
                zipStream.Dispose();
                memerySr.Close();
                memerySr.Dispose();
                tOut.Seek(0, SeekOrigin.Begin);
                return tOut;
            }
            catch
            {
                // Any failure, including input that is not GZip data, yields null instead of an
                // exception.
                return null;
            }
        }

    }
}
