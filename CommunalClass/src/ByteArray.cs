using System;
using System.IO;
namespace CommunalClass
{
    public class ByteArray
    {
        /// <summary>
        /// copy ByteArray
        /// </summary>
        /// <param name="OrgByteArray">Byte array</param>
        /// <param name="StartPosition">The start position</param>
        /// <param name="Length">Length to follow</param>
        /// <returns>Copied array</returns>
        public static byte[] Copy(byte[] OrgByteArray, int StartPosition, int Length)
        {
            byte[] newByteArray = new byte[Length];
            // Throws if StartPosition plus Length runs past the array. Position 0 is StartPosition
            // in the source, so Copy({1,2,3,4,5}, 1, 3) gives {2,3,4}.
            Stream ms = new MemoryStream(OrgByteArray, StartPosition, Length);
            ms.Position = 0;
            ms.Read(newByteArray, 0, Length);
            ms.Dispose();
            return newByteArray;
        }
    }
}
