using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using CommunalClass;
using DordaTec;
using Xunit;

namespace Security.Tests
{
    public class TCPServerTests
    {
        [Fact]
        public void ConnectAndCloseAreCounted()
        {
            TCPServer server = Net.NewServer();
            BlockingCollection<string> events = new BlockingCollection<string>();
            server.connedEvent += socket => events.Add("conned " + socket.RemoteEndPoint);
            server.onClientCountChanged += count => events.Add("count " + count);
            int port = Net.Start(server);
            string item;

            using (Socket peer = Net.Connect(port))
            {
                Assert.True(events.TryTake(out item, 5000));
                Assert.Equal("count 1", item);
                Assert.True(events.TryTake(out item, 5000));
                Assert.Equal("conned " + peer.LocalEndPoint, item);
            }
            Assert.True(events.TryTake(out item, 5000));
            Assert.Equal("count 0", item);
            server.Dispose();
        }

        [Fact]
        public void SynchronousModeReassemblesLargeBurstAndSplitFrames()
        {
            TCPServer server = Net.NewServer();
            server.receiveAsync = false;
            BlockingCollection<string> got = new BlockingCollection<string>();
            server.receiveEvent += (tid, s, peer) => got.Add(tid + ":" + StreamConvert.StreamToString(s, false, true));
            int port = Net.Start(server);

            using (Socket peer = Net.Connect(port))
                Net.AssertTaken(got, Net.SendFramesToReassemble(peer, 20000));
            server.Dispose();
        }

        [Fact]
        public void OverlongFramesBadTidsAndUnlistedAddressesGetNoFurther()
        {
            TCPServer server = Net.NewServer();
            server.ReceiveMaxDataLength = 100;
            BlockingCollection<int> tids = new BlockingCollection<int>();
            server.receiveEvent += (tid, s, peer) => tids.Add(tid);
            BlockingCollection<string> notices = new BlockingCollection<string>();
            server.noticeEvent += (type, mg) => notices.Add(mg);
            int port = Net.Start(server);

            using (Socket peer = Net.Connect(port))
            {
                peer.Send(Net.Frame(1, new string('x', 101)));
                Assert.Null(Net.Read(peer, 1));
            }
            using (Socket peer = Net.Connect(port))
            {
                peer.Send(Net.Frame(-1001, "bad"));
                Assert.Null(Net.Read(peer, 1));
            }

            server.limitIP = "10.0.0.1";
            using (Socket peer = Net.Connect(port))
            {
                peer.Send(Net.Frame(2, "unlisted"));
                Assert.True(Net.WaitFor(() => notices.Contains("Rejected connection: 127.0.0.1 (Allow: 10.0.0.1)")));
            }
            server.limitIP = "0.0.0.0";
            using (Socket peer = Net.Connect(port))
            {
                peer.Send(Net.Frame(3, "listed"));
                Assert.True(Net.WaitFor(() => tids.Count > 0));
            }
            Assert.Equal(new[] { 3 }, tids.ToArray());
            server.Dispose();
        }
    }
}
