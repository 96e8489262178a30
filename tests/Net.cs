using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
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
        public static int Start(TCPServer server, int capacity = 10)
        {
            Socket listener = Listener();
            typeof(TCPServer).GetField("socket", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(server, listener);
            server.capacity = capacity;
            server.init();
            server.StartAccept();
            return ((IPEndPoint)listener.LocalEndPoint).Port;
        }

        /// <summary>
        /// A server of a new install: the firewall's saved settings are deleted first.
        /// </summary>
        public static TCPServer NewServer()
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetSecure.osc"));
            return new TCPServer();
        }

        public static Socket Listener()
        {
            Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            listener.Listen(100);
            return listener;
        }

        public static Socket Connect(int port)
        {
            Socket peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            peer.ReceiveTimeout = 5000;
            peer.Connect(IPAddress.Loopback, port);
            return peer;
        }

        public static byte[] Frame(int tid, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            byte[] frame = new byte[data.Length + 8];
            BitConverter.GetBytes(tid).CopyTo(frame, 0);
            BitConverter.GetBytes(data.Length).CopyTo(frame, 4);
            data.CopyTo(frame, 8);
            return frame;
        }

        /// <summary>
        /// Reads count bytes; null when the other side closes the connection first.
        /// </summary>
        public static byte[] Read(Socket peer, int count)
        {
            byte[] data = new byte[count];
            for (int got = 0, n; got < count; got += n)
            {
                try { n = peer.Receive(data, got, count - got, SocketFlags.None); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { return null; }
                if (n == 0) return null;
            }
            return data;
        }

        /// <summary>
        /// Sends one frame on a new connection: true when it comes back, false when the server
        /// closes the connection.
        /// </summary>
        public static bool Echoes(int port)
        {
            using (Socket peer = Connect(port))
            {
                peer.Send(Frame(3, "echo"));
                byte[] reply = Read(peer, 12);
                if (reply == null) return false;
                Assert.Equal(Frame(3, "echo"), reply);
                return true;
            }
        }

        /// <summary>
        /// Writes a frame of largeLength bytes with two more in the same burst, then a frame whose
        /// header is split across two writes. Returns the frames as "tid:body", in order.
        /// </summary>
        public static string[] SendFramesToReassemble(Socket peer, int largeLength)
        {
            string large = new string('L', largeLength);
            peer.Send(Frame(1, large).Concat(Frame(2, "two")).Concat(Frame(3, "")).ToArray());
            byte[] split = Frame(4, "four");
            peer.Send(split, 0, 3, SocketFlags.None);
            Thread.Sleep(200);
            peer.Send(split, 3, split.Length - 3, SocketFlags.None);
            return new[] { "1:" + large, "2:two", "3:", "4:four" };
        }

        public static void AssertTaken(BlockingCollection<string> got, string[] expected)
        {
            foreach (string frame in expected)
            {
                string item;
                Assert.True(got.TryTake(out item, 5000));
                Assert.Equal(frame, item);
            }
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
