/*
 * Tests TCPClient's connecting, framing and reconnecting. Some tests run against a TCPServer echo
 * and others against a bare listening socket that writes frames in pieces. A frame is an 8-byte
 * header (tid, then body length) followed by the body, so splitting headers and bodies across
 * writes checks reassembly. Handlers push what they receive into BlockingCollections, which are
 * drained with timeouts so the asserts follow arrival order.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommunalClass;
using DordaTec;
using Xunit;

namespace Security.Tests
{
    public class TCPClientTests
    {
        [Fact]
        public void ClientWithAnIndexConnectsAndGetsRepliesByIndex()
        {
            TCPServer server = Net.NewServer();
            server.receiveEvent += (tid, s, peer) => server.send(tid, s, peer);
            int port = Net.Start(server);
            // The last argument is an index that onConnected and onReceivedByIndex pass back. The
            // echoed reply arrives as "9:7:x", with nothing from onReceived taken before it.
            TCPClient client = new TCPClient("127.0.0.1", port, 1024, 7);
            BlockingCollection<string> got = new BlockingCollection<string>();
            client.onConnected += (socket, index) => got.Add("connected " + index + " " + socket.Connected);
            client.onReceived += (tid, s) => got.Add("without index");
            client.onReceivedByIndex += (tid, s, index) => got.Add(tid + ":" + index + ":" + StreamConvert.StreamToString(s, false, true));
            string item;

            Assert.True(client.conn());
            Assert.True(client.connected);
            Assert.True(got.TryTake(out item, 5000));
            Assert.Equal("connected 7 True", item);
            client.send(StreamConvert.StringToStream("x", false), 9);
            Assert.True(got.TryTake(out item, 5000));
            Assert.Equal("9:7:x", item);
            client.Dispose();
            server.Dispose();
        }

        [Fact]
        public void LargeBurstAndSplitFramesArriveWholeAndInOrderAcrossAReconnect()
        {
            using (Socket listener = Net.Listener())
            {
                TCPClient client = new TCPClient("127.0.0.1", ((IPEndPoint)listener.LocalEndPoint).Port, 1024);
                client.ReceiveAsync = false;
                BlockingCollection<string> got = new BlockingCollection<string>();
                client.onReceived += (tid, s) => got.Add(tid + ":" + StreamConvert.StreamToString(s, false, true));
                Assert.True(client.conn());
                using (Socket peer = listener.Accept())
                {
                    // The 5000-byte frame spans several receives and shares a write with two more
                    // frames, so the client must both cut and join frames.
                    Net.AssertTaken(got, Net.SendFramesToReassemble(peer, 5000));

                    // A header over three receives.
                    byte[] frame = Net.Frame(5, "five");
                    // Writes of 3 bytes, 2 bytes and the rest split both the tid and the length
                    // field, and the pauses let each part arrive alone.
                    peer.Send(frame, 0, 3, SocketFlags.None);
                    Thread.Sleep(200);
                    peer.Send(frame, 3, 2, SocketFlags.None);
                    Thread.Sleep(200);
                    peer.Send(frame, 5, frame.Length - 5, SocketFlags.None);
                    Net.AssertTaken(got, new[] { "5:five" });

                    // The link drops in the middle of a frame.
                    peer.Send(Net.Frame(1, "cut short"), 0, 12, SocketFlags.None);
                }
                // The client reconnects and reads the new link's frames from their start.
                Assert.True(listener.Poll(10000000, SelectMode.SelectRead));
                // Only 12 of the cut frame's 17 bytes (8 header plus 9 body) were sent before the
                // close, and Poll waited up to 10 seconds for the reconnect. The new link's frame
                // must not be joined to those leftover bytes.
                using (Socket peer = listener.Accept())
                {
                    peer.Send(Net.Frame(2, "whole"));
                    Net.AssertTaken(got, new[] { "2:whole" });
                }
                client.Dispose();
            }
        }

        [Fact]
        public void DisconnectingInTheReceiveHandlerEndsReceiving()
        {
            using (Socket listener = Net.Listener())
            {
                TCPClient client = new TCPClient("127.0.0.1", ((IPEndPoint)listener.LocalEndPoint).Port, 1024);
                client.ReceiveAsync = false;
                BlockingCollection<int> got = new BlockingCollection<int>();
                // Calling disconnect inside the handler closes the link, which the peer sees as a
                // null read, and only tid 1 is raised.
                client.onReceived += (tid, s) => { got.Add(tid); client.disconnect(); };
                Assert.True(client.conn());
                using (Socket peer = listener.Accept())
                {
                    peer.Send(Net.Frame(1, "bye"));
                    Assert.Null(Net.Read(peer, 1));
                }
                Assert.Equal(new[] { 1 }, got.ToArray());
                client.Dispose();
            }
        }

        [Fact]
        public void HeartbeatIsAnsweredButNeverRaised()
        {
            TCPServer server = Net.NewServer();
            BlockingCollection<int> serverTids = new BlockingCollection<int>();
            server.receiveEvent += (tid, s, peer) => { serverTids.Add(tid); server.send(tid, s, peer); };
            int port = Net.Start(server);
            TCPClient client = new TCPClient("127.0.0.1", port, 1024);
            client.ReceiveAsync = false;
            client.Debug = true;
            BlockingCollection<string> notices = new BlockingCollection<string>();
            client.noticeEvent += (type, mg) => notices.Add(mg);
            BlockingCollection<int> got = new BlockingCollection<int>();
            client.onReceived += (tid, s) => got.Add(tid);

            Assert.True(client.conn());
            // An empty stream with tid -8 is a heartbeat. The server's receiveEvent does not see
            // it, and the client raises no onReceived for it, only a Debug notice.
            client.send(new MemoryStream(), -8);
            client.send(StreamConvert.StringToStream("after", false), 5);
            int item;
            Assert.True(got.TryTake(out item, 5000));
            Assert.Equal(5, item);
            Assert.True(Net.WaitFor(() => notices.Contains("Received heart bet data.")));
            Assert.Equal(new[] { 5 }, serverTids.ToArray());
            client.Dispose();
            server.Dispose();
        }

        [Fact]
        public void ConnectingWhereNothingListensFails()
        {
            int port;
            // The port comes from a listener closed at once, so nothing listens there when conn is
            // first called.
            using (Socket probe = Net.Listener()) port = ((IPEndPoint)probe.LocalEndPoint).Port;
            TCPClient client = new TCPClient("127.0.0.1", port, 1024);
            client.ReceiveAsync = false;
            BlockingCollection<int> got = new BlockingCollection<int>();
            client.onReceived += (tid, s) => got.Add(tid);
            Assert.False(client.conn());

            // Asked again while the first attempt's retry still waits its 4 seconds, the client
            // keeps the one new link.
            using (Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
                listener.Listen(10);
                Assert.True(client.conn());
                using (Socket peer = listener.Accept())
                {
                    // No second connection shows up within two seconds, so the pending retry adds
                    // no link.
                    Assert.False(listener.Poll(2000000, SelectMode.SelectRead));
                    peer.Send(Net.Frame(6, "kept"));
                    int item;
                    Assert.True(got.TryTake(out item, 5000));
                    Assert.Equal(6, item);
                }
            }
            client.disconnect();
            // After disconnect, connected reads false.
            Assert.False(client.connected);
        }
    }
}
