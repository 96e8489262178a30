/*
 * Drives a firewall-enabled TCPServer with raw loopback sockets to check how black and white lists
 * and policy thresholds decide whether a connection is served or closed. Each test starts from a
 * deleted settings file and sends frames built by Net.Frame. An echoed frame counts as admitted
 * and a closed connection as refused. Thresholds are set low so the second or third offence
 * triggers blacklisting, and the last test checks that list changes made from many threads are
 * saved and reloaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DordaTec;
using Xunit;

namespace Security.Tests
{
    public class FirewallTests
    {
        /// <summary>
        /// A server of a new install with its firewall on, echoing each frame; the policy's
        /// counting window is one minute and blacklisting lasts 12 hours.
        /// </summary>
        static TCPServer Guarded(out int port, int errors = 3, int blanks = 5, int requests = 90, int maxLength = 300, int blankTimeOut = 0)
        {
            // NewServer deletes the saved settings first, so both lists start empty and the
            // firewall must be switched on here.
            TCPServer server = Net.NewServer();
            server.receiveEvent += (tid, s, peer) => server.send(tid, s, peer);
            server.EnabledFirewall = true;
            // Arguments in order: counting window in ms; invalid-frame, blank-connection and
            // request thresholds; maximum frame length; blank timeout; and blacklist hours.
            server.setPolicy(60000, errors, blanks, requests, maxLength, blankTimeOut, 12);
            port = Net.Start(server);
            return server;
        }

        static bool Blacklisted(TCPServer server)
        {
            // BlackList shows each entry on a line starting with "address, " and reads "No list"
            // when empty. Listing can trail the close, hence the wait.
            return Net.WaitFor(() => server.BlackList.StartsWith("127.0.0.1, "));
        }

        /// <summary>
        /// Two connections in turn, each sending data (or nothing), that the server must close;
        /// the address is not blacklisted before either.
        /// </summary>
        static void TwoClosedConnections(TCPServer server, int port, byte[] data)
        {
            for (int i = 0; i < 2; i++)
            {
                // Checking before each connection shows the list is still empty after the first
                // offence, so only the second meets the threshold.
                Assert.Equal("No list", server.BlackList);
                using (Socket peer = Net.Connect(port))
                {
                    peer.Send(data);
                    Assert.Null(Net.Read(peer, 1));
                }
            }
        }

        [Fact]
        public void DisabledOnANewInstallLetsEveryAddressIn()
        {
            TCPServer server = Net.NewServer();
            server.receiveEvent += (tid, s, peer) => server.send(tid, s, peer);
            Assert.False(server.EnabledFirewall);
            // With the firewall off, a blacklisted address is still echoed.
            server.setBlackList("127.0.0.1", true);
            Assert.True(Net.Echoes(Net.Start(server)));
            server.Dispose();
        }

        [Fact]
        public void BlackAndWhiteListsDecideWhoGetsIn()
        {
            int port;
            TCPServer server = Guarded(out port);
            Assert.Equal("No list", server.BlackList);
            Assert.Equal("No list", server.WhiteList);
            Assert.True(Net.Echoes(port));

            server.setBlackList("127.0.0.1", true);
            Assert.StartsWith("127.0.0.1, ", server.BlackList);
            Assert.False(Net.Echoes(port));

            // The white list outranks the black list. Removing the white entry refuses the address
            // again.
            server.setWhiteList("127.0.0.1", true);
            Assert.StartsWith("127.0.0.1, ", server.WhiteList);
            Assert.True(Net.Echoes(port));

            server.setWhiteList("127.0.0.1", false);
            Assert.Equal("No list", server.WhiteList);
            Assert.False(Net.Echoes(port));

            server.setBlackList("127.0.0.1", false);
            Assert.Equal("No list", server.BlackList);
            Assert.True(Net.Echoes(port));
            server.Dispose();
        }

        [Fact]
        public void FrameLongerThanThePolicyBlacklists()
        {
            int port;
            TCPServer server = Guarded(out port, maxLength: 100);
            Assert.True(Net.Echoes(port));
            using (Socket peer = Net.Connect(port))
            {
                // The 101-byte body exceeds maxLength 100, while the 4-byte echo body passed. The
                // address is already listed once the close is seen.
                peer.Send(Net.Frame(1, new string('x', 101)));
                Assert.Null(Net.Read(peer, 1));
            }
            Assert.StartsWith("127.0.0.1, ", server.BlackList);
            server.Dispose();
        }

        [Fact]
        public void InvalidFramesBlacklistAtTheThreshold()
        {
            int port;
            TCPServer server = Guarded(out port, errors: 2);
            // A tid of -1001 is treated as an invalid frame, and with errors set to 2 the second
            // one blacklists.
            TwoClosedConnections(server, port, Net.Frame(-1001, ""));
            Assert.True(Blacklisted(server));
            server.Dispose();
        }

        [Fact]
        public void BlankConnectionsAreClosedAndBlacklistAtTheThreshold()
        {
            int port;
            TCPServer server = Guarded(out port, blanks: 2, blankTimeOut: 200);
            // Eight connections that have sent data stay open past the 200 ms blank timeout and
            // are not counted as blank, though eight exceeds the threshold of 2. Each answers a
            // second echo, so 24 bytes are two 12-byte frames (8-byte header plus "echo").
            Socket[] active = new Socket[8];
            for (int i = 0; i < active.Length; i++)
            {
                active[i] = Net.Connect(port);
                active[i].Send(Net.Frame(3, "echo"));
            }
            Thread.Sleep(400);
            foreach (Socket peer in active)
            {
                peer.Send(Net.Frame(3, "echo"));
                Assert.NotNull(Net.Read(peer, 24));
                peer.Close();
            }

            // Sending nothing makes a connection blank. The server closes both, and the second
            // reaches the threshold.
            TwoClosedConnections(server, port, new byte[0]);
            Assert.True(Blacklisted(server));
            server.Dispose();
        }

        [Fact]
        public void FrequentFramesBlacklistAtTheThreshold()
        {
            int port;
            TCPServer server = Guarded(out port, requests: 3);
            using (Socket peer = Net.Connect(port))
            {
                // All three frames fall in the one-minute window and are still echoed. The third
                // reaches the request threshold of 3, and the address is listed afterwards.
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal("No list", server.BlackList);
                    peer.Send(Net.Frame(3, "echo"));
                    Assert.Equal(Net.Frame(3, "echo"), Net.Read(peer, 12));
                }
            }
            Assert.True(Blacklisted(server));
            server.Dispose();
        }

        [Fact]
        public void SettingsAreSavedAndReadBackByANewServer()
        {
            TCPServer server = Net.NewServer();
            server.EnabledFirewall = true;
            // Both lists are changed, listed and saved from several threads at once.
            Parallel.For(0, 100, i =>
            {
                server.setBlackList("10.1.1." + i, true);
                server.setWhiteList("10.2.2." + i, true);
                Assert.Contains("10.1.1." + i + ", ", server.BlackList);
                Assert.Contains("10.2.2." + i + ", ", server.WhiteList);
            });
            // Once every parallel add has been listed, the settings file must exist in the binary
            // folder.
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetSecure.osc")));

            // A plain new TCPServer loads NetSecure.osc, so the firewall flag and all 100 entries
            // of each list come back.
            TCPServer again = new TCPServer();
            Assert.True(again.EnabledFirewall);
            Assert.Equal(100, again.BlackList.Split('\n').Count(line => line.StartsWith("10.1.1.")));
            Assert.Equal(100, again.WhiteList.Split('\n').Count(line => line.StartsWith("10.2.2.")));
        }
    }
}
