/*
 * Covers start-up pieces: a daily log file, Listen refusing to start, and a TCPClient echo round
 * trip against a server started through Net.Start.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using CommunalClass;
using DordaTec;
using Xunit;

namespace Security.Tests
{
    public class StartTests
    {
        [Fact]
        public void LogsRecordWritesTodaysFileUnderLog()
        {
            string content = "log line " + Guid.NewGuid();
            LogsRecord.write("StartTests", content);
            // write puts the line into Log/<lower-cased name><yyyyMMdd>.txt under the binary
            // folder.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "starttests" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            Assert.Contains(content, File.ReadAllText(path));
        }

        [Fact]
        public void ListenStaysRefusedByTheExpiryCheck()
        {
            TCPServer server = new TCPServer();
            server.port = 0;
            // Listen returns false even for port 0, which is why the other tests hand the server a
            // listening socket through Net.Start.
            Assert.False(server.Listen());
        }

        [Fact]
        public void ServerEchoesAFrameBackToTheClient()
        {
            TCPServer server = Net.NewServer();
            server.receiveEvent += (tid, s, peer) => server.send(tid, s, peer);
            int port = Net.Start(server);
            TCPClient client = new TCPClient("127.0.0.1", port, 1024);
            BlockingCollection<string> got = new BlockingCollection<string>();
            client.onReceived += (tid, s) => got.Add(tid + ":" + StreamConvert.StreamToString(s, false, true));
            Assert.True(client.conn());
            // The tid 42 travels with the frame and comes back unchanged in the echo.
            client.send(StreamConvert.StringToStream("hello", false), 42);
            string reply;
            Assert.True(got.TryTake(out reply, 5000));
            Assert.Equal("42:hello", reply);
            client.Dispose();
            server.Dispose();
        }
    }
}
