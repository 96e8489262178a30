using System;
using System.Threading;
using CommunalClass;
using DordaTec;

namespace Example
{
    /// <summary>
    /// 回声示例：服务器把收到的每一帧原样发回，客户端发送一段文字并打印回复
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // A non-numeric port argument makes ushort.Parse throw; with no arguments the port is
            // 5210.
            ushort port = args.Length > 0 ? ushort.Parse(args[0]) : (ushort)5210;
            string text = args.Length > 1 ? args[1] : "hello";

            TCPServer server = new TCPServer();
            server.port = port;
            server.capacity = 10;
            server.noticeEvent += (type, mg) => Console.WriteLine(type + ": " + mg);
            // Echo: the frame goes back under the same tid to the peer that sent it.
            server.receiveEvent += (tid, s, peer) => server.send(tid, s, peer);
            server.init();
            // Listen can refuse to start, and then the process exits with code 1.
            if (!server.Listen())
            {
                Console.WriteLine("The server refused to listen.");
                return 1;
            }

            TCPClient client = new TCPClient("127.0.0.1", port, 8192);
            client.noticeEvent += (type, mg) => Console.WriteLine(type + ": " + mg);
            ManualResetEvent replied = new ManualResetEvent(false);
            client.onReceived += (tid, s) =>
            {
                Console.WriteLine("Reply (tid " + tid + "): " + StreamConvert.StreamToString(s, false, true));
                replied.Set();
            };
            // If the connection fails, the exit code is 1.
            if (!client.conn()) return 1;
            client.send(StreamConvert.StringToStream(text, false), 1);
            // Waits at most 5 seconds for the reply; a timeout also gives exit code 1.
            bool ok = replied.WaitOne(5000);
            client.Dispose();
            server.Dispose();
            return ok ? 0 : 1;
        }
    }
}
