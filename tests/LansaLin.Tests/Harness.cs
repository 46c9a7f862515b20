/*
 * Test harness shared by every test class. App runs the client in this process, captures
 * everything written through Console into one buffer that tests search for expected lines, and
 * reads the PNGs and PCM the app writes under a per-process temp folder. Servers starts the stub
 * LectureServer as a child process on free loopback ports and feeds teacher packets through its
 * feed port. Packets builds those packets with the client's own PutBuffer. A test creates Servers,
 * passes Servers.Link to App.Launch, sends packets, waits for lines or pixels, then calls
 * App.Close and Servers.Dispose. Parallel test runs are off because App's state is static.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Process = System.Diagnostics.Process;
using Activity = Android.App.Activity;
using LansaLin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LansaLin.Tests
{
    /// <summary>
    /// Runs the app as Android's launcher does, on the stand-in host, and reads what a person would see.
    /// </summary>
    static class App
    {
        /// <summary>
        /// One folder per test process under the temp path, holding the redirected home, storage,
        /// screen and audio paths.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "lansalin-tests-" + System.Environment.ProcessId);
        /// <summary>
        /// Every character written through Console since Init; it is locked because app threads
        /// write while the test thread reads.
        /// </summary>
        static readonly StringBuilder myScreen = new StringBuilder();
        /// <summary>
        /// Length of myScreen at the last Launch; Screen returns only the text after it.
        /// </summary>
        static int myMark;
        /// <summary>
        /// The thread running the Android looper; it is started once and reused by later launches
        /// while it is alive.
        /// </summary>
        static Thread myLoop;

        /// <summary>
        /// Runs when the test assembly loads, before any test. It points the app's home, storage,
        /// screen folder and audio file into Dir, where Image and Audio read them back, and
        /// captures Console output from the start.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            System.Environment.SetEnvironmentVariable("HOME", Path.Combine(Dir, "home"));
            System.Environment.SetEnvironmentVariable("ANDROID_STORAGE", Path.Combine(Dir, "storage"));
            System.Environment.SetEnvironmentVariable("ANDROID_SCREEN_DIR", Path.Combine(Dir, "screen"));
            System.Environment.SetEnvironmentVariable("ANDROID_AUDIO_FILE", Path.Combine(Dir, "audio.pcm"));
            // Only the screen folder and home/Documents are created here.
            Directory.CreateDirectory(Path.Combine(Dir, "screen"));
            Directory.CreateDirectory(Path.Combine(Dir, "home", "Documents"));
            Console.SetOut(new ScreenWriter());
        }

        /// <summary>
        /// Collects Console output into myScreen instead of printing it; each write takes the same
        /// lock that Screen reads under.
        /// </summary>
        class ScreenWriter : StringWriter
        {
            public override void Write(char value) { lock (myScreen) myScreen.Append(value); }
            public override void Write(string value) { lock (myScreen) myScreen.Append(value); }
            public override void WriteLine(string value) { lock (myScreen) myScreen.Append(value).Append('\n'); }
        }

        /// <summary>
        /// Marks where this launch's output begins and deletes the previous audio file, so Screen
        /// and Audio cover only this launch. It then starts SplashActivity with a VIEW intent for
        /// the link, or with a plain intent when uri is null.
        /// </summary>
        public static void Launch(string uri)
        {
            lock (myScreen) myMark = myScreen.Length;
            File.Delete(AudioFile);
            Application.Launch(typeof(ValdeBex.SplashActivity), uri == null ? new Intent() : new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri)));
            // The looper thread outlives a single test and is started only when none has run yet
            // or the last one has ended.
            if (myLoop == null || !myLoop.IsAlive)
            {
                myLoop = new Thread(() => Looper.Loop(TimeSpan.FromMinutes(10))) { IsBackground = true };
                myLoop.Start();
            }
        }

        /// <summary>What the screen showed since the launch.</summary>
        public static string Screen
        {
            get { lock (myScreen) return myScreen.ToString(myMark, myScreen.Length - myMark); }
        }

        /// <summary>
        /// Polls every 20 ms for the first line since the launch that contains text, and returns
        /// that whole line. Lines shown earlier in the same launch also match, so a line that
        /// repeats cannot be waited for again this way. On timeout (20 s by default) the test fails
        /// and the message shows the captured screen.
        /// </summary>
        public static string WaitFor(string text, int ms = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                string line = Screen.Split('\n').FirstOrDefault(l => l.Contains(text));
                if (line != null)
                    return line;
                Thread.Sleep(20);
            }
            Assert.Fail("not shown: " + text + "\n--- screen ---\n" + Screen);
            return null;
        }

        /// <summary>
        /// Looks the view up in the running MainActivity, so it needs a launch that reached the
        /// lecture screen.
        /// </summary>
        public static T View<T>(int id) where T : Android.Views.View
        {
            return LansaLinCore.Instance().MainActivity.FindViewById<T>(id);
        }

        public static string AudioFile => Path.Combine(Dir, "audio.pcm");

        /// <summary>
        /// Empty when the app has written no audio since Launch deleted the file.
        /// </summary>
        public static byte[] Audio => File.Exists(AudioFile) ? File.ReadAllBytes(AudioFile) : new byte[0];

        /// <summary>
        /// Decodes the PNG the named view last wrote into Dir/screen.
        /// </summary>
        public static SkiaSharp.SKBitmap Image(string view)
        {
            return SkiaSharp.SKBitmap.Decode(File.ReadAllBytes(Path.Combine(Dir, "screen", view + ".png")));
        }

        /// <summary>Waits until the picture that the view last showed has a pixel that passes the check.</summary>
        public static void WaitForPixel(string view, int x, int y, Func<SkiaSharp.SKColor, bool> check, int ms = 10000)
        {
            var watch = Stopwatch.StartNew();
            SkiaSharp.SKColor c = default;
            while (watch.ElapsedMilliseconds < ms)
            {
                // A missing file throws an IOException. A half-written one makes SKBitmap.Decode
                // return null, so GetPixel throws a NullReferenceException. Both cases just retry.
                try
                {
                    c = Image(view).GetPixel(x, y);
                    if (check(c))
                        return;
                }
                catch (IOException) { }
                catch (NullReferenceException) { }
                Thread.Sleep(50);
            }
            // On timeout the message reports the last colour read, or the default colour if no
            // read succeeded.
            Assert.Fail(view + " at " + x + "," + y + " is " + c);
        }

        /// <summary>Closes the lecture screen as the user does, if it is still open.</summary>
        public static void Close()
        {
            // LansaLinCore.On is checked first, so Close does nothing once the app has ended
            // itself, as in the kicked and lost-server tests.
            Activity main = LansaLin.LansaLinCore.On ? LansaLinCore.Instance().MainActivity : null;
            if (main != null)
            {
                main.Finish();
                // Waits for the finish line, so the next test launches only after this lecture
                // screen is gone.
                WaitFor("Activity finished: MainActivity");
            }
        }
    }

    /// <summary>
    /// The stand-in servers (stubs/LectureServer) in their own process on free ports of this machine.
    /// </summary>
    sealed class Servers : IDisposable
    {
        /// <summary>
        /// Four loopback ports, each found free when its field is set; FreePort releases each one
        /// again before the stub binds it.
        /// </summary>
        public readonly int Front = FreePort(), Lecture = FreePort(), Feed = FreePort(), Web = FreePort();
        readonly Process myProcess;
        readonly StringBuilder myOut = new StringBuilder();
        Socket myFeed;

        public Servers(string files = null)
        {
            // Path to the built stub: five folders up from the test output, then
            // stubs/LectureServer/bin, then the name of the folder above the test output
            // directory, then net10.0.
            string dll = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/LectureServer/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0/LectureServer.dll");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            // The login query matches Link's query, and --files defaults to Dir, so tests can
            // place files there for the web page to serve.
            foreach (string arg in new[] { Path.GetFullPath(dll), "--front", "" + Front, "--lecture", "" + Lecture, "--feed", "" + Feed, "--web", "" + Web,
                "--login", "id=kim&pw=1234&nickname=Kim&level=100&sitecode=test&lectureid=7&lecturetitle=Math%20101", "--files", files ?? App.Dir })
                psi.ArgumentList.Add(arg);
            myProcess = Process.Start(psi);
            // Each stdout line of the stub is appended under a lock, since this handler runs on
            // another thread than WaitFor.
            myProcess.OutputDataReceived += (s, e) => { lock (myOut) myOut.Append(e.Data).Append('\n'); };
            myProcess.BeginOutputReadLine();
            // The stub prints "web listening" only after its front-end, lecture and feed listeners
            // have started, so all four ports accept connections once this returns.
            WaitFor("web listening");
        }

        /// <summary>
        /// The same livesam link the stub's web page redirects to; level is a parameter so a test
        /// can pass a value that is not a number.
        /// </summary>
        public string Link(string level = "100")
        {
            return "livesam://app.mediahost.example/?logip=127.0.0.1&logport=" + Front + "&id=kim&pw=1234&nickname=Kim&level=" + level + "&sitecode=test&lectureid=7&lecturetitle=Math%20101";
        }

        /// <summary>
        /// Works like App.WaitFor, but over the stub's whole output since it started.
        /// </summary>
        public string WaitFor(string text, int ms = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                string line;
                lock (myOut) line = myOut.ToString().Split('\n').FirstOrDefault(l => l.Contains(text));
                if (line != null)
                    return line;
                Thread.Sleep(20);
            }
            Assert.Fail("server did not say: " + text + "\n" + myOut);
            return null;
        }

        /// <summary>Plays the teacher's side: the packets go through the feed port to every client.</summary>
        public void Send(params byte[][] packets)
        {
            // The feed connection is opened on the first Send and reused, so packets from several
            // calls arrive in order on one stream.
            if (myFeed == null)
            {
                myFeed = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                myFeed.Connect(IPAddress.Loopback, Feed);
            }
            foreach (var p in packets)
                myFeed.Send(p);
        }

        public void Dispose()
        {
            if (myFeed != null)
                myFeed.Dispose();
            // The process may already be gone, because LostServer disposes the servers itself and
            // Dispose then runs a second time.
            if (!myProcess.HasExited)
                myProcess.Kill();
            myProcess.WaitForExit();
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is read and then released.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// Packets of the teacher's side, laid out as the client reads them.
    /// </summary>
    static class Packets
    {
        /// <summary>
        /// Builds a CHAT packet: NO_HEADER, then whatever commands the callback writes, then END.
        /// </summary>
        public static byte[] Chat(Action<PutBuffer> commands)
        {
            var buf = new PutBuffer();
            buf.PutEnum(CHAT_PACKET_HEADER_CODE.NO_HEADER);
            commands(buf);
            buf.PutEnum(CHAT_PACKET_CODE.END);
            return buf.ToByteArray(TOKEN_ID.CHAT);
        }

        public static void Casters(PutBuffer buf, uint teacherKey)
        {
            buf.PutEnum(CHAT_PACKET_CODE.CASTER_INFO);
            // Every slot is written: the count, then for each slot a 32-bit user key and
            // CASTER_FLAGS_COUNT flag bytes. Only the teacher slot gets the key and 0x80 in its
            // first flag byte.
            buf.Put16(GLOBAL_CONST.MAX_CASTER_COUNT);
            for (int i = 0; i < GLOBAL_CONST.MAX_CASTER_COUNT; i++)
            {
                buf.Put32(i == GLOBAL_CONST.TEACHER_CASTER_POS ? teacherKey : STOCK_USER_CONST.INVALID_USER_KEY);
                var flags = new byte[GLOBAL_CONST.CASTER_FLAGS_COUNT];
                flags[0] = (byte)(i == GLOBAL_CONST.TEACHER_CASTER_POS ? 0x80 : 0);
                buf.PutRawBytes(flags);
            }
        }

        public static void UserInfo(PutBuffer buf, uint key, string id, string nick, USER_LEVEL_CODE level, bool kicked)
        {
            buf.PutEnum(CHAT_PACKET_CODE.USER_INFO);
            buf.Put32(key);
            buf.PutStr16(id);
            buf.PutStr16(nick);
            buf.PutByte((byte)level);
            buf.PutDateTime(DateTime.Now);
            var flags = new byte[GLOBAL_CONST.USER_FLAGS_COUNT];
            // kicked sets 0x80 in the first user flag byte; Kicked_EndsTheLecture sends this for
            // the client's own key.
            flags[0] = (byte)(kicked ? 0x80 : 0);
            buf.PutRawBytes(flags);
        }

        /// <summary>
        /// Layout: caster slot, DATA, the audio or video data code, the current time in ticks, then
        /// the body as is. dataCode is a raw ushort so a test can send an unknown code.
        /// </summary>
        public static byte[] AudioVideo(TOKEN_ID tok, ushort casterPos, ushort dataCode, byte[] data)
        {
            var buf = new PutBuffer();
            buf.Put16(casterPos);
            buf.PutEnum(PACKET.AUDIO_VIDEO_CODE.DATA);
            buf.Put16(dataCode);
            buf.Put64(DateTime.Now.Ticks);
            buf.PutRawBytes(data);
            return buf.ToByteArray(tok);
        }

        /// <summary>
        /// Screen and whiteboard packets both begin with the teacher's caster slot.
        /// </summary>
        public static byte[] Screen(Action<PutBuffer> body)
        {
            var buf = new PutBuffer();
            buf.Put16(GLOBAL_CONST.TEACHER_CASTER_POS);
            body(buf);
            return buf.ToByteArray(TOKEN_ID.SCREEN);
        }

        public static byte[] WhiteBoard(Action<PutBuffer> items)
        {
            var buf = new PutBuffer();
            buf.Put16(GLOBAL_CONST.TEACHER_CASTER_POS);
            items(buf);
            return buf.ToByteArray(TOKEN_ID.WHITEBOARD);
        }

        /// <summary>
        /// Builds a single-colour JPEG at quality 90. JPEG is lossy, so the tests compare channels
        /// against thresholds rather than exact values.
        /// </summary>
        public static byte[] Jpeg(int w, int h, SkiaSharp.SKColor color)
        {
            using (var bmp = new SkiaSharp.SKBitmap(w, h))
            {
                bmp.Erase(color);
                using (var data = bmp.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90))
                    return data.ToArray();
            }
        }
    }
}
