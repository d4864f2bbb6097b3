/*
 * These tests run the built helper as a child process and drive it over TCP the way a game client
 * would, with an in-memory HTTP server standing in for the CDN. Cdn serves and counts file
 * requests, Helper launches the process in a temporary folder and collects its standard output,
 * and Client frames requests and parses replies. A test creates the Cdn first when its URL is
 * needed in requests, then the Helper, then its clients. The using declarations dispose them in
 * reverse order, so clients disconnect before the helper is killed and its folder deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The helper listens on the fixed ports 8484 and 8585: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dcjhelper.Tests
{
    /// <summary>
    /// The CDN: files served from memory by an HttpListener on 127.0.0.1, each request counted.
    /// </summary>
    class Cdn : IDisposable
    {
        /// <summary>
        /// This is the base address with a trailing slash, so requests are built as Url +
        /// "updatelist.dat".
        /// </summary>
        public readonly string Url;
        /// <summary>
        /// Keys are request paths without the leading slash and are compared case-sensitively, so
        /// "res/UI/c.txt" and "res/ui/c.txt" are different files here.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Every request is counted here, including ones that end in a 404 and ones to HangPath.
        /// </summary>
        public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
        /// <summary>A request for this path gets no answer.</summary>
        public string HangPath;
        private readonly HttpListener listener = new HttpListener();

        public Cdn()
        {
            // A free port is found by binding port 0 on loopback, reading the port the OS chose,
            // and releasing it for the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // The thread is a background thread so that it never keeps the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A path that was never requested gives 0.
        /// </summary>
        public int HitsOf(string path) => Hits.TryGetValue(path, out int n) ? n : 0;

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath.TrimStart('/');
                    // Counting happens before the hang check, so a hung request still shows in
                    // HitsOf.
                    Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
                    if (path == HangPath)
                    {
                        // The context is never closed, so the caller waits until its own timeout.
                        continue;
                    }
                    if (Files.TryGetValue(path, out byte[] data))
                    {
                        context.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // the listener was closed
            }
        }

        /// <summary>
        /// Closing the listener makes the blocked GetContext throw, which ends the Serve loop
        /// through its catch.
        /// </summary>
        public void Dispose() => listener.Close();
    }

    /// <summary>
    /// The built helper, started as its own process in a fresh temporary working folder.
    /// </summary>
    class Helper : IDisposable
    {
        /// <summary>
        /// Each instance gets a fresh temporary folder, which Dispose deletes.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("dcjhelper").FullName;
        public readonly Process Process;
        /// <summary>
        /// The output-reader thread appends lines to this list, and other code reads it under a
        /// lock on the list itself.
        /// </summary>
        public readonly List<string> Output = new List<string>();
        /// <summary>
        /// This is set when a line starting with "启动监听" arrives. The line is added to Output first,
        /// so it is already there when the wait ends.
        /// </summary>
        private readonly ManualResetEventSlim listening = new ManualResetEventSlim();

        public Helper(Action<string> prepare = null, bool waitListening = true)
        {
            // This runs before the process starts, so the helper finds the prepared files at
            // startup.
            prepare?.Invoke(Dir);
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "dcjhelper.dll"))
            {
                WorkingDirectory = Dir,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            Process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine so that no early line is missed.
            Process.OutputDataReceived += (sender, e) =>
            {
                // A null line means standard output has closed.
                if (e.Data == null) return;
                lock (Output) Output.Add(e.Data);
                if (e.Data.StartsWith("启动监听")) listening.Set();
            };
            Process.BeginOutputReadLine();
            if (waitListening)
            {
                // The wait is skipped when waitListening is false, for a second instance that is
                // expected to exit without ever listening.
                Assert.True(listening.Wait(20000), "the helper did not start listening");
            }
        }

        /// <summary>
        /// This polls up to 100 times at 100 ms, about 10 s, for any line containing the text as a
        /// substring.
        /// </summary>
        public void WaitForOutput(string text)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (Output)
                {
                    if (Output.Exists(line => line.Contains(text))) return;
                }
                Thread.Sleep(100);
            }
            Assert.Fail("the helper never wrote " + text);
        }

        public string PathOf(string file) => Path.Combine(Dir, file);

        public void Dispose()
        {
            // Kill(true) also ends child processes. WaitForExit comes before the delete so the
            // process no longer has files in the folder open.
            if (!Process.HasExited)
            {
                Process.Kill(true);
            }
            Process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// A game client: speaks the helper's wire format over a socket.
    /// </summary>
    class Client : IDisposable
    {
        public readonly Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        public Client(int port = 8484)
        {
            // The exception filter allows 51 attempts, i = 0 to 50, about 5 s in all. The failure
            // on the last attempt is not caught and propagates.
            for (int i = 0; ; i++)
            {
                try
                {
                    Socket.Connect(IPAddress.Loopback, port);
                    break;
                }
                catch (SocketException) when (i < 50)
                {
                    Thread.Sleep(100);
                }
            }
            // A missing reply then fails the test after 30 s instead of blocking forever.
            Socket.ReceiveTimeout = 30000;
        }

        /// <summary>
        /// The frame is a 4-byte length from BitConverter, in host byte order, followed by the
        /// UTF-8 body. The length counts bytes, so "é" counts as 2.
        /// </summary>
        public void Send(string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            Socket.Send(BitConverter.GetBytes(body.Length));
            Socket.Send(body);
        }

        public byte[] ReceiveExactly(int count)
        {
            byte[] buffer = new byte[count];
            // Receive may return fewer bytes than asked for, so this loops. A return of 0 means
            // the peer closed the connection.
            for (int got = 0; got < count;)
            {
                int n = Socket.Receive(buffer, got, count - got, SocketFlags.None);
                if (n == 0) throw new EndOfStreamException();
                got += n;
            }
            return buffer;
        }

        /// <summary>
        /// A reply is a 2-byte key length, the key, a 4-byte data length and the data. A single
        /// 0xFF data byte is reported as "&lt;refused&gt;".
        /// </summary>
        public (string key, string data) Reply()
        {
            string key = Encoding.UTF8.GetString(ReceiveExactly(BitConverter.ToUInt16(ReceiveExactly(2), 0)));
            byte[] data = ReceiveExactly(BitConverter.ToInt32(ReceiveExactly(4), 0));
            return (key, data.Length == 1 && data[0] == 0xFF ? "<refused>" : Encoding.UTF8.GetString(data));
        }

        /// <summary>
        /// No reply is read after this request, so a later Reply call reads the next answer that
        /// arrives.
        /// </summary>
        public void InitMd5(Cdn cdn) => Send("initmd5," + cdn.Url + "updatelist.dat");

        public (string key, string data) GetFile(string path, Cdn cdn)
        {
            Send("getfile," + path + "," + cdn.Url);
            return Reply();
        }

        public void Dispose() => Socket.Close();
    }

    public class HelperTests
    {
        /// <summary>
        /// An MD5 list as the helper reads it: zlib records [length][key][length][value].
        /// </summary>
        static byte[] Md5List(params string[] keysAndValues)
        {
            var output = new MemoryStream();
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
            {
                foreach (string s in keysAndValues)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(s);
                    zlib.WriteByte((byte)bytes.Length);
                    zlib.Write(bytes, 0, bytes.Length);
                }
            }
            return output.ToArray();
        }

        /// <summary>
        /// Lists are compared after decompression because equal content can compress to different
        /// bytes.
        /// </summary>
        static byte[] Unzip(byte[] data)
        {
            var output = new MemoryStream();
            new ZLibStream(new MemoryStream(data), CompressionMode.Decompress).CopyTo(output);
            return output.ToArray();
        }

        static void WriteFile(string dir, string path, string text)
        {
            string full = Path.Combine(dir, path);
            // Parent folders such as "res/UI" are created first.
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        [Fact]
        public void Start_PrintsBannerRewritesLogAndListensOnBothPorts()
        {
            using var helper = new Helper(dir => File.WriteAllText(Path.Combine(dir, "debugLog.txt"), "old run\n"));

            // The first two output lines must be the banner and the listening line, in that order.
            Assert.Equal(new[] { "大裁决帮手v0.1", "启动监听127.0.0.1:8484成功" }, helper.Output.GetRange(0, 2));
            string log = File.ReadAllText(helper.PathOf("debugLog.txt"));
            // Old content in the log written before launch must be gone after startup.
            Assert.DoesNotContain("old run", log);
            Assert.Contains("监听成功", log);
            // These only check that both ports accept a connection.
            using (new Client(8484)) { }
            using (new Client(8585)) { }
        }

        [Fact]
        public void PolicyPort_AnswersAnyRequestWithCrossDomainXmlAndCloses()
        {
            using var helper = new Helper();
            using (var reset = new Client(8585))
            {
                // Linger on with a zero timeout makes Close reset the connection instead of
                // closing it gracefully. The next connection then checks that the policy port
                // still answers after an abrupt disconnect.
                reset.Socket.LingerState = new LingerOption(true, 0);
            }
            using var client = new Client(8585);
            client.Socket.Send(Encoding.UTF8.GetBytes("<policy-file-request/>\0"));

            var received = new MemoryStream();
            byte[] buffer = new byte[1024];
            int n;
            // Reading continues until Receive returns 0, that is, until the helper closes the
            // connection after sending the policy.
            while ((n = client.Socket.Receive(buffer)) > 0)
            {
                received.Write(buffer, 0, n);
            }
            string policy = Encoding.UTF8.GetString(received.ToArray());
            Assert.StartsWith("<?xml version=\"1.0\"?><cross-domain-policy>", policy);
            Assert.Contains("<allow-access-from domain=\"*\" to-ports=\"8484\"/>", policy);
            Assert.EndsWith("</cross-domain-policy>\0", policy);
        }

        [Fact]
        public void SecondStart_ExitsWithoutServingWhileTheFirstGoesOn()
        {
            using var first = new Helper();
            using var second = new Helper(waitListening: false);

            // The second instance must exit within 20 s and must never print the banner.
            Assert.True(second.Process.WaitForExit(20000), "the second helper kept running");
            Assert.DoesNotContain("大裁决帮手v0.1", second.Output);
            Assert.False(first.Process.HasExited);
            using var client = new Client(8585);
            // Any byte is enough for a request to the policy port, and a non-empty answer shows
            // the first instance is still serving.
            client.Socket.Send(new byte[] { 0 });
            Assert.True(client.Socket.Receive(new byte[1024]) > 0);
        }

        [Fact]
        public void InitMd5_DownloadsTheListOnceAndSavesItWhenThereIsNoLocalList()
        {
            using var cdn = new Cdn();
            byte[] list = Md5List("res/a.txt", "a1");
            cdn.Files["updatelist.dat"] = list;
            using var helper = new Helper(dir => WriteFile(dir, "res/a.txt", "on disk"));
            using var client = new Client();
            client.InitMd5(cdn);
            // The list is requested twice, but the CDN is expected to serve it only once.
            client.InitMd5(cdn);

            // The saved list is loaded as the local one: its MD5 agrees with the server's, so the file comes from disk.
            Assert.Equal(("res/a.txt", "on disk"), client.GetFile("res/a.txt", cdn));
            // The saved list must be byte-identical to the served one.
            Assert.Equal(list, File.ReadAllBytes(helper.PathOf("updatelist.dat")));
            Assert.Equal(1, cdn.HitsOf("updatelist.dat"));
            Assert.Equal(0, cdn.HitsOf("res/a.txt"));
        }

        [Fact]
        public void GetFile_DownloadsMissingAndStaleFilesOnceSavesThemAndRecordsTheirMd5()
        {
            using var cdn = new Cdn();
            // The local list says c1 and the server says c2, so the local "res/UI/c.txt" counts as
            // stale. "new.txt" has no local copy at all.
            cdn.Files["updatelist.dat"] = Md5List("new.txt", "n1", "res/ui/c.txt", "c2");
            cdn.Files["new.txt"] = Encoding.UTF8.GetBytes("new file");
            cdn.Files["res/UI/c.txt"] = Encoding.UTF8.GetBytes("fresh");
            using var helper = new Helper(dir =>
            {
                File.WriteAllBytes(Path.Combine(dir, "updatelist.dat"), Md5List("res/ui/c.txt", "c1"));
                WriteFile(dir, "res/UI/c.txt", "stale");
            });
            using var client = new Client();
            client.InitMd5(cdn);

            // The helper answers before it saves the file and its MD5: the second request waits for that.
            Assert.Equal(("new.txt", "new file"), client.GetFile("new.txt", cdn));
            // The second request for each file must come from disk, because the CDN count for each
            // stays at 1.
            helper.WaitForOutput("创建文件成功new.txt");
            Assert.Equal(("new.txt", "new file"), client.GetFile("new.txt", cdn));
            Assert.Equal(("res/UI/c.txt", "fresh"), client.GetFile("res/UI/c.txt", cdn));
            helper.WaitForOutput("创建文件成功res/UI/c.txt");
            Assert.Equal(("res/UI/c.txt", "fresh"), client.GetFile("res/UI/c.txt", cdn));

            Assert.Equal(1, cdn.HitsOf("new.txt"));
            Assert.Equal(1, cdn.HitsOf("res/UI/c.txt"));
            Assert.Equal("new file", File.ReadAllText(helper.PathOf("new.txt")));
            Assert.Equal("fresh", File.ReadAllText(helper.PathOf("res/UI/c.txt")));
        }

        [Fact]
        public void GetFile_SendsAnUpToDateFileFromDisk()
        {
            using var cdn = new Cdn();
            cdn.Files["updatelist.dat"] = Md5List("res/a.txt", "a1");
            using var helper = new Helper(dir =>
            {
                // The MD5 values differ only in case ("A1" locally, "a1" on the server), and the
                // file is expected to be sent from disk with no download.
                File.WriteAllBytes(Path.Combine(dir, "updatelist.dat"), Md5List("res/a.txt", "A1"));
                WriteFile(dir, "res/a.txt", "on disk");
            });
            using var client = new Client();
            client.InitMd5(cdn);

            Assert.Equal(("res/a.txt", "on disk"), client.GetFile("res/a.txt", cdn));
            Assert.Equal(0, cdn.HitsOf("res/a.txt"));
        }

        [Fact]
        public void GetFile_RefusesOutsidePathsAndFailedOrLateDownloads()
        {
            using var cdn = new Cdn();
            cdn.HangPath = "res/slow.txt";
            using var helper = new Helper();
            using var client = new Client();

            // A path climbing out of the working folder is refused without any request reaching
            // the CDN.
            Assert.Equal(("../outside.txt", "<refused>"), client.GetFile("../outside.txt", cdn));
            Assert.Equal(0, cdn.HitsOf("outside.txt"));
            // A request that arrives in pieces, with a body longer than 1024 bytes.
            string longPath = "../" + new string('a', 1100);
            byte[] body = Encoding.UTF8.GetBytes("getfile," + longPath + "," + cdn.Url);
            // The collection expression concatenates the 4-byte length and the body into one
            // frame.
            byte[] frame = [.. BitConverter.GetBytes(body.Length), .. body];
            client.Socket.NoDelay = true;
            // The pieces 0–2, 2–10 and 10–end split even the 4-byte length prefix. NoDelay and the
            // 200 ms pauses keep the pieces arriving separately.
            foreach (var (from, to) in new[] { (0, 2), (2, 10), (10, frame.Length) })
            {
                client.Socket.Send(frame, from, to - from, SocketFlags.None);
                Thread.Sleep(200);
            }
            Assert.Equal((longPath, "<refused>"), client.Reply());
            // No reply is read here. The next reply must belong to "res/none.txt", so a malformed
            // request must produce no answer.
            client.Send("getfile,too,many,parts");
            Assert.Equal(("res/none.txt", "<refused>"), client.GetFile("res/none.txt", cdn));
            // The 404 is fetched once, and no file is left on disk for it.
            Assert.Equal(1, cdn.HitsOf("res/none.txt"));
            Assert.False(File.Exists(helper.PathOf("res/none.txt")));
            // The CDN never answers this path, so the refusal must come from the helper giving up.
            // Client's 30 s receive timeout bounds the wait.
            Assert.Equal(("res/slow.txt", "<refused>"), client.GetFile("res/slow.txt", cdn));
        }

        [Fact]
        public void Md5Save_RewritesTheChangedListWithinAMinute()
        {
            using var cdn = new Cdn();
            cdn.Files["updatelist.dat"] = Md5List("res/ui/c.txt", "c2");
            cdn.Files["res/UI/c.txt"] = Encoding.UTF8.GetBytes("fresh");
            using var helper = new Helper(dir => File.WriteAllBytes(Path.Combine(dir, "updatelist.dat"), Md5List("res/ui/c.txt", "c1")));
            using var client = new Client();
            client.InitMd5(cdn);
            Assert.Equal(("res/UI/c.txt", "fresh"), client.GetFile("res/UI/c.txt", cdn));

            string text = helper.PathOf("updatelist.dat.txt");
            // This polls once a second for up to 80 s for the text copy of the list. The extra 500
            // ms gives the write time to finish.
            for (int i = 0; i < 80 && !File.Exists(text); i++)
            {
                Thread.Sleep(1000);
            }
            Thread.Sleep(500);
            Assert.Equal(Unzip(Md5List("res/ui/c.txt", "c2")), Unzip(File.ReadAllBytes(helper.PathOf("updatelist.dat"))));
            // Each line of the text copy is key, comma and MD5, ending in the platform newline.
            Assert.Equal("res/ui/c.txt,c2" + Environment.NewLine, File.ReadAllText(text));
        }

        [Fact]
        public void AutoExit_FifteenSecondsAfterTheLastClientLeaves()
        {
            using var helper = new Helper();
            // These clients are disposed by hand so that each departure happens at a chosen
            // moment.
            var first = new Client();
            var second = new Client();
            first.Dispose();
            // After 17 s the helper must still be running, because the second client is still
            // connected.
            Thread.Sleep(17000);
            Assert.False(helper.Process.HasExited, "exited while a client was connected");

            second.Dispose();
            // Exit must come after more than 12 s and within 20 s of the last client leaving.
            Assert.False(helper.Process.WaitForExit(12000), "exited too early");
            Assert.True(helper.Process.WaitForExit(8000), "did not exit");
        }
    }
}
