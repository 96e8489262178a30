using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
        public void LargeBurstAndSplitFramesArriveWholeAndInOrder()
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
                    Net.AssertTaken(got, Net.SendFramesToReassemble(peer, 5000));
                    client.Dispose();
                }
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
            using (Socket probe = Net.Listener()) port = ((IPEndPoint)probe.LocalEndPoint).Port;
            TCPClient client = new TCPClient("127.0.0.1", port, 1024);
            Assert.False(client.conn());
            client.disconnect();
            Assert.False(client.connected);
        }
    }
}
