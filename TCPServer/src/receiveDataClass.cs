/*
 * Holds a worker thread's ID with its client socket and data stream.
 */
using System.Net.Sockets;
using System.IO;

namespace DordaTec
{
    class receiveDataClass
    {
        public int tid; //线程ID
        public Stream s;//收发数据流
        public Socket client;//链接对象
        public receiveDataClass()
        {

        }
    }
}
