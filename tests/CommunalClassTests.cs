/*
 * Exercises the shared helper library through its static calls: byte and integer splitting, IPv4
 * conversions, language codes, UDP log records, notice events, saved objects, ping, stream and
 * compression conversions, file and text writing, hashing and reversible coding, date parsing,
 * HTTP response building and JSON escaping. Most tests pass a value through an encode or write
 * call and its matching decode or read call, then compare the result with the input. Files land
 * under the test binary's folder, which Folder holds, so saved objects, logs and written files are
 * looked up there.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using CommunalClass;
using CommunalClass.WebNetClass;
using DordaTec;
using Xunit;

namespace Security.Tests
{
    public class CommunalClassTests
    {
        static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void ByteArrayCopySlicesAndCalculationRoundTrips()
        {
            // Copy takes a start and a count. From index 1, three bytes give 2, 3, 4; from index 3
            // only two bytes remain, so a count of 3 throws.
            Assert.Equal(new byte[] { 2, 3, 4 }, ByteArray.Copy(new byte[] { 1, 2, 3, 4, 5 }, 1, 3));
            Assert.ThrowsAny<ArgumentException>(() => ByteArray.Copy(new byte[] { 1, 2, 3, 4, 5 }, 3, 3));

            int a, b;
            // I32_I16 splits a 32-bit value into its high and low 16 bits, here 0x1234 and 0x5678.
            // The -5 case shows that a negative value survives the split and the rejoin.
            Calculation.I32_I16(0x12345678, out a, out b);
            Assert.Equal(0x1234, a);
            Assert.Equal(0x5678, b);
            Assert.Equal(0x12345678, Calculation.I16_I32(a, b));
            Calculation.I32_I16(-5, out a, out b);
            Assert.Equal(-5, Calculation.I16_I32(a, b));
        }

        [Fact]
        public void IPConvertRoundTripsAndChecks()
        {
            Assert.Equal("10.20.30.40", IPConvert.Int2IP(IPConvert.IP2Int("10.20.30.40")));
            // A malformed address gives 0 rather than throwing: three parts for IP2Int, and three
            // parts or a non-number for IP2long.
            Assert.Equal(0u, IPConvert.IP2Int("1.2.3"));
            // IP2long reads the first octet as most significant: 1*16777216 + 2*65536 + 3*256 + 4
            // = 16909060.
            Assert.Equal(16909060L, IPConvert.IP2long("1.2.3.4"));
            Assert.Equal("1.2.3.4", IPConvert.long2IP(16909060L));
            Assert.Equal(0L, IPConvert.IP2long("1.2.x.4"));
            Assert.Equal(0L, IPConvert.IP2long("1.2.3"));
            // Each octet must fit in a byte, so 256 fails.
            Assert.True(IPConvert.IsCorrenctIP("192.168.0.255"));
            Assert.False(IPConvert.IsCorrenctIP("192.168.0.256"));
            // Domain2IP resolves a host name to an address string; localhost may come back as IPv4
            // or IPv6 loopback.
            Assert.True(IPAddress.IsLoopback(IPAddress.Parse(IPConvert.Domain2IP("localhost"))));
        }

        [Fact]
        public void LanguageConvertMapsCodesAndFallsBack()
        {
            Assert.Equal(1, LanguageConvert.StringToInt("zh-CN"));
            Assert.Equal(3, LanguageConvert.StringToInt("th-th"));
            // Both lower-case and mixed-case codes are accepted. The number 9 has no column
            // letter, so the result is an empty string.
            Assert.Equal(0, LanguageConvert.StringToInt("EN-us"));
            Assert.Equal("C", LanguageConvert.IntToStringForSqlColumn(1));
            Assert.Equal("T", LanguageConvert.IntToStringForSqlColumn(3));
            Assert.Equal("", LanguageConvert.IntToStringForSqlColumn(9));
        }

        [Fact]
        public void LogAppenderSendsOneFramedRecordOverUdp()
        {
            // The listener binds loopback port 34567, where LogAppender is expected to send. The
            // 5-second ReceiveTimeout makes Receive throw instead of hanging when nothing arrives.
            using (UdpClient listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 34567)))
            {
                listener.Client.ReceiveTimeout = 5000;
                LogAppender.Write("udp log", "udp content", LogLevel.Warn);
                IPEndPoint from = null;
                byte[] packet = listener.Receive(ref from);

                // The packet is an 8-byte header followed by a BinaryFormatter body. The first int
                // equals the header size, 8, and the second is the whole packet's length, header
                // included.
                Assert.Equal(8, BitConverter.ToInt32(packet, 0));
                Assert.Equal(packet.Length, BitConverter.ToInt32(packet, 4));
                NetLogRecord record = (NetLogRecord)new BinaryFormatter().Deserialize(new MemoryStream(packet, 8, packet.Length - 8));
                Assert.Equal("udp log", record.LogName);
                Assert.Equal("udp content", record.Content);
                Assert.Equal(LogLevel.Warn, record.Level);
            }
        }

        /// <summary>
        /// Wraps MessageProc's msg and Show calls in public methods so the test can invoke them
        /// directly.
        /// </summary>
        class Notifier : MessageProc
        {
            public void Say(string mg) { msg(mg); }
            public void Say(string type, string mg) { msg(type, mg); }
            public void Log(string type, string content) { Show(type, content); }
        }

        [Fact]
        public void MessageProcRaisesNoticesAndLogs()
        {
            Notifier notifier = new Notifier();
            BlockingCollection<string> notices = new BlockingCollection<string>();
            notifier.noticeEvent += (type, mg) => notices.Add(type + "|" + mg);
            string notice;

            // The one-argument msg raises noticeEvent asynchronously, with the class name Notifier
            // as type, so the test waits up to 5 seconds. The two-argument form has raised it
            // before returning, hence the zero timeout.
            notifier.Say("async");
            Assert.True(notices.TryTake(out notice, 5000));
            Assert.Equal("Notifier|async", notice);

            notifier.Say("Own", "sync");
            Assert.True(notices.TryTake(out notice, 0));
            Assert.Equal("Own|sync", notice);

            // A fresh GUID makes the line unique, so finding it proves this call wrote it. Show
            // writes to Log/<lower-cased type><yyyyMMdd>.txt and raises no notice.
            string content = "shown " + Guid.NewGuid();
            notifier.Log("MessageProcShow", content);
            Assert.Contains(content, File.ReadAllText(Path.Combine(Folder, "Log", "messageprocshow" + DateTime.Now.ToString("yyyyMMdd") + ".txt")));
            Assert.Empty(notices);
        }

        /// <summary>
        /// Builds a two-column table with rows (1, "one") and (2, "two") for the save and stream
        /// tests.
        /// </summary>
        static DataTable Table(string name)
        {
            DataTable table = new DataTable(name);
            table.Columns.Add("id", typeof(int));
            table.Columns.Add("text", typeof(string));
            table.Rows.Add(1, "one");
            table.Rows.Add(2, "two");
            return table;
        }

        [Fact]
        public void ObjectSaveClassSavesAndReadsBack()
        {
            // save writes <name>.osc into the binary folder and getSaved reads it back. The true
            // flag is passed on both calls for the DataTable, and an unknown name yields an error
            // string rather than null or an exception.
            ObjectSaveClass.save(new[] { "a", "b" }, "plainSave");
            Assert.Equal(new[] { "a", "b" }, ObjectSaveClass.getSaved("plainSave"));
            Assert.True(File.Exists(Path.Combine(Folder, "plainSave.osc")));

            ObjectSaveClass.save(Table("saved"), "tableSave", true);
            DataTable table = (DataTable)ObjectSaveClass.getSaved("tableSave", true);
            Assert.Equal("two", table.Rows[1]["text"]);

            Assert.Equal("Get this object failed, maybe it is not exist.", ObjectSaveClass.getSaved("neverSaved"));
        }

        [Fact]
        public void PingReportsSuccessOrAMissingHost()
        {
            PingClass ping = new PingClass();
            BlockingCollection<string> notices = new BlockingCollection<string>();
            ping.noticeEvent += (type, mg) => notices.Add(mg);
            string notice;

            // Results come through noticeEvent. A real ping to loopback gets 15 seconds, while a
            // blank host is rejected with a fixed message.
            ping.ping("127.0.0.1");
            Assert.True(notices.TryTake(out notice, 15000));
            Assert.StartsWith("Ping to 127.0.0.1: size: 32", notice);

            ping.ping("  ");
            Assert.True(notices.TryTake(out notice, 5000));
            Assert.Equal("Ping needs a host or IP Address.", notice);
        }

        [Fact]
        public void StreamConvertRoundTrips()
        {
            // Every conversion is tried plain and compressed, and the reading call must get the
            // same flag to decompress.
            foreach (bool compress in new[] { false, true })
            {
                Assert.Equal("text 文字", StreamConvert.StreamToString(StreamConvert.StringToStream("text 文字", compress), compress, true));

                byte[] bytes = { 0, 1, 2, 250 };
                Stream raw = new MemoryStream(bytes);
                // StreamToByteArray with the flag true accepts zipClass.Compress output, so both
                // use the same compressed format.
                Assert.Equal(bytes, StreamConvert.StreamToByteArray(compress ? zipClass.Compress(raw) : raw, compress, true));

                Assert.Equal(new[] { 4, 5 }, StreamConvert.StreamToObject(StreamConvert.ObjectToStream(new[] { 4, 5 }, compress), compress));

                DataTable[] tables = (DataTable[])StreamConvert.StreamToObject(StreamConvert.ObjectToStream(new[] { Table("t1"), Table("t2") }, compress), compress);
                Assert.Equal(new[] { "t1", "t2" }, tables.Select(t => t.TableName));
                Assert.Equal("one", tables[1].Rows[0]["text"]);

                // The caller's own table is free to join a DataSet afterwards.
                DataTable own = Table("own");
                StreamConvert.ObjectToStream(own, compress);
                // DataSet.Tables.Add throws when the table still belongs to another DataSet, so
                // this line fails if ObjectToStream left own inside one.
                new DataSet().Tables.Add(own);
                // A caller's own DataSet keeps its tables.
                DataSet set = new DataSet();
                set.Tables.Add(Table("s1"));
                set.Tables.Add(Table("s2"));
                StreamConvert.ObjectToStream(set, compress);
                Assert.Equal(2, set.Tables.Count);

                myStruct.StakeplaceIncrementalUpdate update = new myStruct.StakeplaceIncrementalUpdate();
                // AddDic stores a row's ItemArray, so index 1 is the text column. The nested
                // ModifyContent value must survive the round trip as well.
                update.AddDic.Add("1", own.Rows[0].ItemArray);
                update.UpdateDic.Add("2", new myStruct.StakeplaceIncrementalUpdate.ModifyContent { DangerStatus = "high" });
                update = (myStruct.StakeplaceIncrementalUpdate)StreamConvert.StreamToObject(StreamConvert.ObjectToStream(update, compress), compress);
                Assert.Equal("one", update.AddDic["1"][1]);
                Assert.Equal("high", update.UpdateDic["2"].DangerStatus);
            }
        }

        [Fact]
        public void StreamConvertHandlesNullAndEmptyStreams()
        {
            // A null or empty stream gives null bytes but an empty string. Empty input gives
            // zero-length streams even when compressing, and an empty stream reads back as a
            // DataTable rather than null.
            Assert.Null(StreamConvert.StreamToByteArray(null, false, true));
            Assert.Null(StreamConvert.StreamToByteArray(new MemoryStream(), false, true));
            Assert.Equal("", StreamConvert.StreamToString(null, false, true));
            Assert.Equal(0, StreamConvert.StringToStream("", true).Length);
            Assert.Equal(0, StreamConvert.ObjectToStream(null, false).Length);
            Assert.IsType<DataTable>(StreamConvert.StreamToObject(new MemoryStream(), false));
        }

        [Fact]
        public void ZipRoundTripsAndRefusesOtherData()
        {
            // Two thousand repeated characters compress well below 2000 bytes. clsZip must read
            // zipClass output, and uncompressed bytes must make Decompress throw.
            byte[] data = Encoding.UTF8.GetBytes(new string('z', 2000));
            Stream packed = zipClass.Compress(new MemoryStream(data));
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, ((MemoryStream)zipClass.Decompress(packed)).ToArray());

            Assert.Equal(data, ((MemoryStream)clsZip.Decompress(zipClass.Compress(new MemoryStream(data)))).ToArray());

            Assert.ThrowsAny<Exception>(() => zipClass.Decompress(new MemoryStream(data)));
        }

        [Fact]
        public void FileProcessWritesReadsAndListsVersions()
        {
            string path = Path.Combine(Folder, "fileprocess.bin");
            // The second write replaces the first, so the file holds two bytes, not five.
            Assert.True(FileProcess.WriteFile(path, new MemoryStream(new byte[] { 7, 8, 9 })));
            Assert.True(FileProcess.WriteFile(path, new MemoryStream(new byte[] { 1, 2 })));
            using (Stream read = FileProcess.ReadFile(path))
            {
                Assert.Equal(2, read.Length);
                Assert.Equal(1, read.ReadByte());
            }
            // After Write, the stream's position sits at its end. All three bytes still reach the
            // file, so WriteFile does not start from the current position.
            MemoryStream written = new MemoryStream();
            written.Write(new byte[] { 4, 5, 6 }, 0, 3);
            Assert.True(FileProcess.WriteFile(path, written));
            Assert.Equal(new byte[] { 4, 5, 6 }, File.ReadAllBytes(path));

            // getFileVersion lists a folder's files as name|version entries joined by '#'. It
            // answers "0" for a missing folder, as getOneFileVersion does for a missing file.
            string version = FileVersionInfo.GetVersionInfo(Path.Combine(Folder, "CommunalClass.dll")).ProductVersion;
            Assert.Contains("CommunalClass.dll|" + version, FileProcess.getFileVersion(Folder).Split('#'));
            Assert.Equal("0", FileProcess.getFileVersion(Path.Combine(Folder, "no such folder")));
            Assert.Equal("0", FileProcess.getOneFileVersion(Path.Combine(Folder, "missing.dll")));
        }

        [Fact]
        public void TextFileAppendsAndOverwritesInItsEncoding()
        {
            string path = Path.Combine(Folder, "text.txt");
            // The flag chooses appending over replacing. With Encoding.Unicode, the file starts
            // with that encoding's byte-order mark followed by UTF-16 bytes.
            txtFileProcess.writeTextFile(path, "one", false);
            txtFileProcess.writeTextFile(path, "two", true);
            Assert.Equal("onetwo", File.ReadAllText(path));

            txtFileProcess.writeTextFile(path, "three", false, Encoding.Unicode);
            Assert.Equal(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("three")), File.ReadAllBytes(path));
        }

        [Fact]
        public void Md5RandomAndXorCoding()
        {
            // GetMD5 gives 32 lower-case hex digits and is deterministic. RndNum draws digits and
            // letters but never lower-case l or upper-case I.
            string hash = stringCoding.GetMD5("secret");
            Assert.Matches("^[0-9a-f]{32}$", hash);
            Assert.Equal(hash, stringCoding.GetMD5("secret"));
            Assert.NotEqual(hash, stringCoding.GetMD5("secret2"));

            string code = stringCoding.RndNum(40);
            Assert.Equal(40, code.Length);
            Assert.Matches("^[0-9a-km-zA-HJ-Z]+$", code);

            // EncryString output is upper-case hex, and DecryString with the same key restores
            // non-ASCII text too. Input that is not hex decodes to an empty string.
            string coded = stringCoding.EncryString("plain 文字", "key");
            Assert.Matches("^[0-9A-F]+$", coded);
            Assert.Equal("plain 文字", stringCoding.DecryString(coded, "key"));
            Assert.Equal("", stringCoding.DecryString("zz", "key"));
        }

        [Fact]
        public void ToDateTimeReadsFallbackFormatsAndThrowsOnNonsense()
        {
            // The given format does not fit, so other formats are tried. 13/1 can only be
            // day-first, 1/2 reads as 2 January, 3:04:05 PM becomes 15:04:05, and seven fraction
            // digits become ticks.
            Assert.Equal(new DateTime(2020, 1, 13, 10, 0, 0), stringCoding.toDateTime("13/1/2020 10:00:00", "yyyyMMdd"));
            Assert.Equal(new DateTime(2020, 1, 2, 15, 4, 5), stringCoding.toDateTime("1/2/2020 3:04:05 PM", "yyyyMMdd"));
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5).AddTicks(1234567), stringCoding.toDateTime("1/2/2020 03:04:05.1234567", "yyyyMMdd"));
            Assert.Equal(new DateTime(2021, 3, 4), stringCoding.toDateTime("2021-03-04"));
            // Text matching no format throws FormatException instead of returning a default.
            Assert.Throws<FormatException>(() => stringCoding.toDateTime("nonsense"));
        }

        /// <summary>
        /// Splits a response at its Content-Length. The head's line ends are the machine's own
        /// (AppendLine), so they read as "\n" here.
        /// </summary>
        static string Head(byte[] response, out byte[] body)
        {
            string text = Encoding.UTF8.GetString(response);
            // Content-Length counts bytes, so the body is cut from the end of the byte array.
            // "short 文" is 6 ASCII bytes plus 3 UTF-8 bytes, a length of 9.
            int length = int.Parse(System.Text.RegularExpressions.Regex.Match(text, "Content-Length: (\\d+)").Groups[1].Value);
            body = response.Skip(response.Length - length).ToArray();
            string head = Encoding.UTF8.GetString(response, 0, response.Length - length).Replace("\r\n", "\n");
            Assert.EndsWith("\n\n", head);
            return head;
        }

        [Fact]
        public void ResponseDataIsPlainUnder500CharactersAndGzipFrom500On()
        {
            byte[] body;
            string head = Head(stringCoding.getReturnByte("short 文"), out body);
            Assert.StartsWith("HTTP/1.1 200 OK\n", head);
            Assert.Contains("Content-Type: text/html; charset=utf-8\n", head);
            Assert.DoesNotContain("Content-Encoding", head);
            Assert.Equal("short 文", Encoding.UTF8.GetString(body));

            // The short text comes back without Content-Encoding, while 500 characters are gzipped
            // and carry Expires: 0.
            string content = new string('x', 500);
            head = Head(stringCoding.madeResponseData(content, stringCoding.ContentType.json), out body);
            Assert.Contains("Content-Encoding: gzip\n", head);
            Assert.Contains("Expires: 0\n", head);
            Assert.Equal(content, StreamConvert.StreamToString(new MemoryStream(body), true, true));
        }

        [Fact]
        public void ByteResponseCarriesTypeConnectionCookieAndETag()
        {
            byte[] body;
            // After the format come the compress flag, keep-alive flag, cookie and ETag. Here
            // keep-alive adds Connection: Keep-Alive, the cookie and ETag follow Content-Length in
            // that order, and a blank line ends the head.
            string head = Head(stringCoding.madeResponseData(new byte[] { 1, 2, 3 }, stringCoding.DataFormat.png, false, true, "a=1", "\"tag\""), out body);
            Assert.Contains("Content-Type: image/png; charset=utf-8\n", head);
            Assert.Contains("Cache-Control: private\n", head);
            Assert.Contains("Connection: Keep-Alive\n", head);
            Assert.Contains("Content-Length: 3\nSet-Cookie: a=1\nETag: \"tag\"\n\n", head);
            Assert.Equal(new byte[] { 1, 2, 3 }, body);

            // Here compress is true and keep-alive false, so the body must be gunzipped and the
            // connection is closed. A null cookie leaves out Set-Cookie.
            head = Head(stringCoding.madeResponseData(new byte[] { 1, 2, 3 }, stringCoding.DataFormat.txt, true, false, null, null), out body);
            Assert.Contains("Content-Type: text/plain; charset=utf-8\n", head);
            Assert.Contains("Connection: Close\n", head);
            Assert.DoesNotContain("Cookie", head);
            Assert.Equal(new byte[] { 1, 2, 3 }, StreamConvert.StreamToByteArray(new MemoryStream(body), true, true));

            // The redirect builder returns a whole 302 response with the target in Location.
            string redirect = Encoding.UTF8.GetString(stringCoding.madeResponseData_forRedirect("http://localhost/next")).Replace("\r\n", "\n");
            Assert.StartsWith("HTTP/1.1 302 Found\n", redirect);
            Assert.Contains("Location: http://localhost/next\n", redirect);
        }

        [Fact]
        public void JsonFormatEscapes()
        {
            Assert.Equal("\"\"", stringCoding.JsonFormat(null));
            // Quote and backslash are escaped, a single quote becomes a backtick, and common
            // control characters get their short escapes. A null input gives an empty JSON string.
            Assert.Equal("\"a\\\"b\\\\c`d\\b\\t\\n\\f\\r\"", stringCoding.JsonFormat("a\"b\\c'd\b\t\n\f\r"));
            Assert.Equal("\"\\u0001\\u001f\"", stringCoding.JsonFormat("\u0001\u001f"));
        }

        [Fact]
        public void ThreadDelayWaitsAndOneProcessIsNotRunningTwice()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Delay blocks for at least its argument in milliseconds. isRunning(false) must not
            // find this process running a second time.
            thread.Delay(200);
            Assert.True(watch.ElapsedMilliseconds >= 200);
            Assert.False(thread.isRunning(false));
        }
    }
}
