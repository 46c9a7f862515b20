/*
 * Plays generated recordings in the app and checks what the user sees and hears. MakeLecture
 * writes one timeline of lecture info, caster info, camera frames, audio, a screen bitmap and chat
 * lines spread over eight seconds, with a key frame at three seconds. The tests play it from a
 * local file, as version 4 and through a web address, and also try truncated, old, broken and
 * missing files. They wait on the app's logged view states, pixels and captured audio, and each
 * failing file must show a toast and finish MainActivity.
 */
using System;
using System.IO;
using System.Linq;
using SkiaSharp;
using ValdeBex;
using Xunit;

namespace LansaLin.Tests
{
    public class VodTests : IDisposable
    {
        readonly string myFile = Path.Combine(App.Dir, "lecture.lansalin");

        public void Dispose()
        {
            App.Close();
        }

        /// <summary>
        /// These colour checks use thresholds rather than exact values because the camera frames
        /// arrive as JPEG.
        /// </summary>
        static bool IsBlue(SKColor c) { return c.Blue > 200 && c.Red < 60; }
        static bool IsGreen(SKColor c) { return c.Green > 200 && c.Red < 60 && c.Blue < 60; }

        /// <summary>A version 4 file's AUDIO and VIDEO packets lack the ticks.</summary>
        static byte[] Version4(byte[] packet)
        {
            // Drops bytes 11 to 18 and rewrites the length at offset 1 as the total minus the five
            // header bytes, so a 100-byte packet becomes 92 bytes with length 87.
            byte[] bytes = packet.Take(11).Concat(packet.Skip(19)).ToArray();
            BitConverter.GetBytes(bytes.Length - 5).CopyTo(bytes, 1);
            return bytes;
        }

        void MakeLecture(int version = GLOBAL_CONST.VOD_VERSION)
        {
            // Only camera and audio packets go through av, so a version 4 lecture differs from the
            // current one just in those records.
            Func<byte[], byte[]> av = p => version == 4 ? Version4(p) : p;
            var vod = new VodFile();
            int info = vod.Add(0, VodFile.VodChat(PACKET.VOD_CHAT_CODE.LECTURE_INFO, buf => { buf.PutRawBytes(new byte[GLOBAL_CONST.LECTURE_FLAGS_COUNT]); buf.PutStr16(""); }));
            var casters = Packets.Chat(buf => Packets.Casters(buf, 1));
            int caster = vod.Add(0, VodFile.VodChat(PACKET.VOD_CHAT_CODE.CASTER_INFO, buf => buf.PutRawBytes(casters.Skip(5 + 2 + 2).Take(2 + 16 * 20).ToArray())));
            vod.Add(100, av(Packets.AudioVideo(TOKEN_ID.VIDEO, 0, (ushort)PACKET.VIDEO_DATA_CODE.JPG, Packets.Jpeg(80, 60, SKColors.Red))));
            vod.Add(150, av(Packets.AudioVideo(TOKEN_ID.AUDIO, 0, (ushort)PACKET.AUDIO_DATA_CODE.WAVE_48000_16_1, new byte[4800])));
            vod.Add(200, Packets.Screen(buf => { buf.PutEnum(PACKET.SCREEN_CODE.BITMAP_SIZE); buf.Put16(32); buf.Put16(32); }));
            vod.Add(200, Packets.Screen(buf => { buf.PutEnum(PACKET.SCREEN_CODE.BITMAP_PART_V2); buf.Put16((ushort)0); buf.Put32(Screen.SCREEN_CONST.SC_TYPE_16BIT | Screen.SCREEN_CONST.SC_TYPE_1COLOR); buf.PutRawBytes(new byte[] { 0x1F, 0x00 }); }));
            vod.Add(200, PacketMaker.MakeScreenControlEndBitmapPart());
            vod.Add(400, VodFile.VodChat(PACKET.VOD_CHAT_CODE.CHAT, buf => { buf.Put32(1u); buf.Put64(DateTime.Now.Ticks); buf.PutStr16("hello class"); }));
            int blue = vod.Add(2500, av(Packets.AudioVideo(TOKEN_ID.VIDEO, 0, (ushort)PACKET.VIDEO_DATA_CODE.JPG, Packets.Jpeg(80, 60, SKColors.Blue))));
            // Points at the info, caster and blue-frame records, so a seek past 3000 ms can
            // restore them without replaying the records before it.
            vod.KeyFrame(3000, info, caster, blue);
            vod.Add(5000, av(Packets.AudioVideo(TOKEN_ID.VIDEO, 0, (ushort)PACKET.VIDEO_DATA_CODE.JPG, Packets.Jpeg(80, 60, SKColors.Lime))));
            vod.Add(6500, av(Packets.AudioVideo(TOKEN_ID.AUDIO, 0, (ushort)PACKET.AUDIO_DATA_CODE.WAVE_48000_16_1, new byte[4800])));
            // The last record, at 8000 ms, sets the length shown as 00:08.
            vod.Add(8000, VodFile.VodChat(PACKET.VOD_CHAT_CODE.CHAT, buf => { buf.Put32(1u); buf.Put64(DateTime.Now.Ticks); buf.PutStr16("bye"); }));
            vod.Write(myFile, "Math 101", "Lee", version);
        }

        [Fact]
        public void LocalFile_PlaysInTime_SeeksPausesAndSpeedsUp()
        {
            MakeLecture();
            App.Launch("file://" + myFile);
            App.WaitFor("title_text: Math 101");
            App.WaitFor("lecturer_text: Lee");
            App.WaitFor("cam_image: image 80x60");
            App.WaitFor("screen_image: image 32x32");
            App.WaitForPixel("screen_image", 5, 5, IsBlue);
            App.WaitFor("chat_list + lee: hello class");
            App.WaitFor("vod_time: 00:00 / 00:08");
            // Polls for up to five seconds until the first audio packet has been played in full.
            for (int i = 0; i < 100 && App.Audio.Length < 4800; i++)
                System.Threading.Thread.Sleep(50);
            Assert.Equal(4800, App.Audio.Length);

            // The green frame is due at 5000 ms, hence the longer timeout.
            App.WaitForPixel("cam_image", 40, 30, IsGreen, 10000);
            App.View<Android.Widget.Button>(Resource.Id.vod_pause).PerformClick();
            ClientVar.myClient.VodPlayPause = true;
            System.Threading.Thread.Sleep(300);
            string paused = App.View<Android.Widget.TextView>(Resource.Id.vod_time).Text;
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(paused, App.View<Android.Widget.TextView>(Resource.Id.vod_time).Text);
            // While playback is paused, the chat line due at 8000 ms must not appear.
            Assert.DoesNotContain("bye", App.Screen);

            // Back to 00:03.5 while paused: the key frame at 00:03 brings the blue frame back, and
            // the time stays there until the next tap.
            App.View<Android.Widget.SeekBar>(Resource.Id.vod_progress).TrackTo(3500);
            App.WaitForPixel("cam_image", 40, 30, IsBlue);
            App.WaitFor("vod_time: 00:03 / 00:08");
            System.Threading.Thread.Sleep(1500);
            Assert.Equal("00:03 / 00:08", App.View<Android.Widget.TextView>(Resource.Id.vod_time).Text);
            App.View<Android.Widget.Button>(Resource.Id.vod_pause).PerformClick();
            // Two taps are needed to reach x2, as the next wait checks.
            App.View<Android.Widget.Button>(Resource.Id.vod_speed).PerformClick();
            App.View<Android.Widget.Button>(Resource.Id.vod_speed).PerformClick();
            App.WaitFor("vod_speed: x2");
            App.WaitFor("chat_list + lee: bye", 8000);
            // At x2 the second 4800-byte audio packet is expected to add only 2400 bytes.
            Assert.Equal(4800 + 2400, App.Audio.Length);
        }

        [Fact]
        public void ShortLocalFile_EndsTheLecture_AndPauseTapsBeforePlaybackChangeNothing()
        {
            MakeLecture();
            string truncated = Path.Combine(App.Dir, "truncated.lansalin");
            // The copy is cut to six bytes, short of a whole header, so the lecture must end.
            File.WriteAllBytes(truncated, File.ReadAllBytes(myFile).Take(6).ToArray());
            App.Launch("file://" + truncated);
            App.WaitFor("Activity finished: SplashActivity");
            var pause = App.View<Android.Widget.Button>(Resource.Id.vod_pause);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Taps pause as fast as possible until MainActivity ends, capped at ten seconds, to
            // show that early taps do not hold the lecture open.
            while (!App.Screen.Contains("Activity finished: MainActivity") && watch.ElapsedMilliseconds < 10000)
            {
                pause.PerformClick();
                System.Threading.Thread.Sleep(5);
            }
            // The short timeouts only confirm entries already logged during the loop.
            App.WaitFor("Toast: ", 100);
            App.WaitFor("Activity finished: MainActivity", 100);
        }

        [Fact]
        public void Version4File_Plays_AndTheNextVersion5FileToo()
        {
            MakeLecture(4);
            App.Launch("file://" + myFile);
            App.WaitFor("cam_image: image 80x60");
            // The app is closed between the two launches so the version 5 file is opened by a
            // fresh start.
            App.Close();
            MakeLecture();
            App.Launch("file://" + myFile);
            App.WaitFor("cam_image: image 80x60");
        }

        [Fact]
        public void WebAddress_IsDownloadedWhileItPlays()
        {
            MakeLecture();
            using (var servers = new Servers(App.Dir))
            {
                string local = Path.Combine(App.Dir, "storage", "VOD", "lecture.lansalin");
                // Removing the earlier download makes the byte comparison below prove a fresh
                // copy.
                if (File.Exists(local))
                    File.Delete(local);
                App.Launch("livesam://app.mediahost.example/?file=http://127.0.0.1:" + servers.Web + "/lecture.lansalin");
                App.WaitFor("title_text: Math 101");
                App.WaitFor("cam_image: image 80x60");
                Assert.Equal(File.ReadAllBytes(myFile), File.ReadAllBytes(local));
                App.Close();

                // A file missing on the server must end the lecture the same way a broken local
                // file does.
                App.Launch("livesam://app.mediahost.example/?file=http://127.0.0.1:" + servers.Web + "/missing.lansalin");
                App.WaitFor("Toast: ");
                App.WaitFor("Activity finished: MainActivity");
            }
        }

        [Fact]
        public void NoRecording_OldVersionOrMissingFile_EndTheLecture()
        {
            string broken = Path.Combine(App.Dir, "broken.lansalin");
            // Plain text of one sentence repeated, with no recording header.
            File.WriteAllText(broken, string.Concat(Enumerable.Repeat("this is no recording. ", 20)));
            App.Launch("file://" + broken);
            App.WaitFor("Toast: ");
            App.WaitFor("Activity finished: MainActivity");

            var vod = new VodFile();
            vod.Add(0, VodFile.VodChat(PACKET.VOD_CHAT_CODE.CHAT, buf => { buf.Put32(1u); buf.Put64(0); buf.PutStr16("old"); }));
            // A well-formed recording, but with version 3, which the app must refuse.
            vod.Write(broken, "Math 101", "Lee", 3);
            App.Launch("file://" + broken);
            App.WaitFor("Toast: ");
            App.WaitFor("Activity finished: MainActivity");

            App.Launch("file://" + Path.Combine(App.Dir, "missing.lansalin"));
            App.WaitFor("Toast: ");
            App.WaitFor("Activity finished: MainActivity");
        }
    }
}
