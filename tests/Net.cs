using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using DordaTec;
using Xunit;

// All servers of a run share NetSecure.osc, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    static class Net
    {
        /// <summary>
        /// Starts the server behind its expiry check: a listening socket of the test's own on
        /// 127.0.0.1, handed in by reflection, then init() and StartAccept(). Returns the port.
        /// </summary>
        public static int Start(TCPServer server)
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            listener.Listen(100);
            typeof(TCPServer).GetField("socket", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(server, listener);
            server.capacity = 10;
            server.init();
            server.StartAccept();
            return ((IPEndPoint)listener.LocalEndPoint).Port;
        }

        public static bool WaitFor(Func<bool> done, int ms = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
