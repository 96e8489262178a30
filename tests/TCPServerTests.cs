/*
 * Tests a TCP server that reads length-prefixed frames, each carrying an integer tid, and hands
 * each frame to receiveEvent. Most tests echo frames back through a handler and observe the server
 * through its events, through socket reads, and through private members read by reflection. They
 * cover connect and disconnect counting, reuse of receive args, the connection limit, handlers
 * that throw, synchronous reassembly, and frames or addresses that are refused.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CommunalClass;
using DordaTec;
using Xunit;

namespace Security.Tests
{
    public class TCPServerTests
    {
        [Fact]
        public void ConnectAndCloseAreCountedAndTheArgsServeTheNextClientAfresh()
        {
            TCPServer server = Net.NewServer();
            // The handler echoes each frame to its sender, so a reply shows the frame was
            // reassembled and dispatched.
            server.receiveEvent += (tid, s, peer) => server.send(tid, s, peer);
            BlockingCollection<string> events = new BlockingCollection<string>();
            server.connedEvent += socket => events.Add("conned " + socket.RemoteEndPoint);
            server.onClientCountChanged += count => events.Add("count " + count);
            int port = Net.Start(server, 1);
            string item;

            using (Socket peer = Net.Connect(port))
            {
                // The asserts expect onClientCountChanged to fire before connedEvent for the same
                // connection.
                Assert.True(events.TryTake(out item, 5000));
                Assert.Equal("count 1", item);
                Assert.True(events.TryTake(out item, 5000));
                Assert.Equal("conned " + peer.LocalEndPoint, item);
                // Leaves in the middle of a frame.
                peer.Send(Net.Frame(5, "cut short"), 0, 12, SocketFlags.None);
            }
            // A disconnect in the middle of a frame must still bring the count back to zero.
            Assert.True(events.TryTake(out item, 5000));
            Assert.Equal("count 0", item);
            // The one receive args, once back in the pool, serve the next client from a new frame.
            object pool = typeof(TCPServer).GetField("ReceiveArgs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            // A pool Count of 1 means the single receive args were returned after the aborted
            // connection, so the next echo shows no partial frame was carried over.
            Assert.True(Net.WaitFor(() => (int)pool.GetType().GetProperty("Count", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pool) == 1));
            Assert.True(Net.Echoes(port));
            server.Dispose();
        }

        [Fact]
        public void ConnectionLimitHoldsWhenTheReceivePoolGrows()
        {
            TCPServer server = Net.NewServer();
            server.receiveEvent += (tid, s, peer) => server.send(tid, s, peer);
            server.limitConnCount = 2;
            int port = Net.Start(server, 1);
            Socket[] open = new Socket[2];
            for (int i = 0; i < open.Length; i++)
            {
                open[i] = Net.Connect(port);
                open[i].Send(Net.Frame(3, "echo"));
                Assert.Equal(Net.Frame(3, "echo"), Net.Read(open[i], 12));
            }

            using (Socket third = Net.Connect(port))
            {
                third.Send(Net.Frame(3, "echo"));
                // Poll waits 1,000,000 microseconds (one second); getting no readable data means
                // the third client is held back while both slots are taken.
                Assert.False(third.Poll(1000000, SelectMode.SelectRead));
                // Closing one held connection frees a slot, and the third client's frame, already
                // sent, must then be answered.
                open[0].Close();
                Assert.Equal(Net.Frame(3, "echo"), Net.Read(third, 12));
            }
            open[1].Close();
            server.Dispose();
        }

        [Fact]
        public void AHandlerThatThrowsGivesItsThreadBack()
        {
            TCPServer server = Net.NewServer();
            // With MaxThread at 1, the WaitOne on revLock below succeeds only if the throwing
            // handler released its slot.
            server.MaxThread = 1;
            ManualResetEvent thrown = new ManualResetEvent(false);
            server.receiveEvent += (tid, s, peer) => { thrown.Set(); throw new InvalidOperationException("handler fails"); };
            int port = Net.Start(server);

            using (Socket peer = Net.Connect(port))
            {
                peer.Send(Net.Frame(1, "x"));
                Assert.True(thrown.WaitOne(5000));
                Semaphore revLock = (Semaphore)typeof(TCPServer).GetField("revLock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
                Assert.True(revLock.WaitOne(5000));
            }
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
            // A 101-character payload is one over this limit, so the server must drop that
            // connection without a reply; a null Read is taken as that outcome.
            server.ReceiveMaxDataLength = 100;
            // Each connection closed here must give its place back.
            server.limitConnCount = 1;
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
                // A negative tid must likewise end the connection before it reaches the handler.
                peer.Send(Net.Frame(-1001, "bad"));
                Assert.Null(Net.Read(peer, 1));
            }

            server.limitIP = "10.0.0.1,127.0.0.12";
            using (Socket peer = Net.Connect(port))
            {
                peer.Send(Net.Frame(2, "unlisted"));
                Assert.Null(Net.Read(peer, 1));
                Assert.True(Net.WaitFor(() => notices.Contains("Rejected connection: 127.0.0.1 (Allow: 10.0.0.1,127.0.0.12)")));
            }
            server.limitIP = "10.0.0.1,127.0.0.1";
            using (Socket peer = Net.Connect(port))
            {
                peer.Send(Net.Frame(3, "listed"));
                Assert.True(Net.WaitFor(() => tids.Count > 0));
            }
            // Only tid 3 may reach the handler; the three earlier frames must have been dropped
            // before dispatch.
            Assert.Equal(new[] { 3 }, tids.ToArray());
            server.Dispose();
        }
    }
}
