/*
 * Drives the client's camera and sound paths end to end. Each test launches the app against a
 * fresh stub server process and announces a caster list with the teacher in the teacher slot. It
 * then pushes VIDEO and AUDIO packets through the feed port. It checks the PNG the camera view
 * last wrote and the PCM the audio track wrote. Dispose closes the lecture screen before killing
 * the servers, so the next test starts without either.
 */
using System;
using System.IO;
using System.Linq;
using Concentus;
using SkiaSharp;
using Xunit;

namespace LansaLin.Tests
{
    public class AudioVideoTests : IDisposable
    {
        /// <summary>
        /// Written into the teacher's caster slot; every other slot gets the invalid user key,
        /// which is why the slot-3 frame below finds nobody casting.
        /// </summary>
        const uint TEACHER_KEY = 500;
        readonly Servers myServers = new Servers();

        public AudioVideoTests()
        {
            App.Launch(myServers.Link());
            App.WaitFor("title_text: Math 101");
            // Waiting for the CASTER_INFO line makes sure the client holds the caster list before
            // a test sends any frame.
            myServers.Send(Packets.Chat(buf => Packets.Casters(buf, TEACHER_KEY)));
            App.WaitFor("chat_list + [System]: CASTER_INFO");
        }

        public void Dispose()
        {
            App.Close();
            myServers.Dispose();
        }

        /// <summary>
        /// Puts width and height in front of a frame body as two 4-byte ints in BitConverter's byte
        /// order; for example, 80 and 60 give 8 header bytes before the body.
        /// </summary>
        static byte[] Sized(int w, int h, byte[] body)
        {
            return BitConverter.GetBytes(w).Concat(BitConverter.GetBytes(h)).Concat(body).ToArray();
        }

        /// <summary>
        /// One piece of a PART frame: the block index, the byte count, then the bytes. The head
        /// piece below uses int.MaxValue as its index and carries no bytes.
        /// </summary>
        static byte[] Piece(int nSplit, byte[] bytes)
        {
            return BitConverter.GetBytes(nSplit).Concat(BitConverter.GetBytes(bytes.Length)).Concat(bytes).ToArray();
        }

        [Fact]
        public void Video_JpgPartMp4AndStopped_ShowAsTheCameraImage()
        {
            myServers.Send(Packets.AudioVideo(TOKEN_ID.VIDEO, 0, (ushort)PACKET.VIDEO_DATA_CODE.JPG, Packets.Jpeg(80, 60, SKColors.Red)));
            App.WaitFor("cam_image: image 80x60");
            Assert.True(App.Image("cam_image").GetPixel(40, 10).Red > 200);

            // A piece joined to the (here empty) head lands on its block: index 1 is x 32, y 0.
            byte[] part = Sized(80, 60, Piece(int.MaxValue, new byte[0]).Concat(Piece(1, Packets.Jpeg(32, 32, SKColors.Blue))).ToArray());
            myServers.Send(Packets.AudioVideo(TOKEN_ID.VIDEO, 0, (ushort)PACKET.VIDEO_DATA_CODE.PART, part));
            // WaitFor matches any line since the launch, so this returns at once on the 80x60 line
            // already shown; the polling loop after it is what waits for the blue block.
            App.WaitFor("cam_image: image 80x60", 10000);
            for (int i = 0; i < 100 && App.Image("cam_image").GetPixel(40, 10).Blue < 200; i++)
                System.Threading.Thread.Sleep(50);
            // (40,10) lies in the replaced block, while (10,10) lies in a block the part left red,
            // so the part was drawn over the earlier JPG rather than replacing the whole picture.
            Assert.True(App.Image("cam_image").GetPixel(40, 10).Blue > 200);
            Assert.True(App.Image("cam_image").GetPixel(10, 10).Red > 200);

            // Nobody casts in slot 3, and code 9 is unknown: both are dropped.
            myServers.Send(Packets.AudioVideo(TOKEN_ID.VIDEO, 3, (ushort)PACKET.VIDEO_DATA_CODE.JPG, Packets.Jpeg(30, 30, SKColors.Green)));
            myServers.Send(Packets.AudioVideo(TOKEN_ID.VIDEO, 0, 9, Packets.Jpeg(40, 30, SKColors.Green)));
            for (int i = 0; i < 4; i++)
            {
                // Four H.264 frames from the test data folder, each wrapped with its 64x48 size
                // and sent 150 ms apart.
                byte[] frame = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "camera" + i + ".h264"));
                myServers.Send(Packets.AudioVideo(TOKEN_ID.VIDEO, 0, (ushort)PACKET.VIDEO_DATA_CODE.MP4, Sized(64, 48, frame)));
                System.Threading.Thread.Sleep(150);
            }
            App.WaitFor("cam_image: image 64x48");
            Assert.DoesNotContain("image 30x30", App.Screen);
            Assert.DoesNotContain("image 40x30", App.Screen);
            SKBitmap picture = App.Image("cam_image");
            // Samples the middle of eight 8-pixel-wide columns on row 20 and cuts each channel to
            // one bit (value / 128), so at most eight colours can appear; five or more means the
            // test pattern's bars were decoded.
            int bars = Enumerable.Range(0, 8).Select(x => picture.GetPixel(x * 8 + 4, 20)).Select(c => (c.Red / 128, c.Green / 128, c.Blue / 128)).Distinct().Count();
            Assert.True(bars >= 5, "the test pattern's colour bars: " + bars);

            // A STOPPED frame with a one-byte body clears the camera view.
            myServers.Send(Packets.AudioVideo(TOKEN_ID.VIDEO, 0, (ushort)PACKET.VIDEO_DATA_CODE.STOPPED, new byte[1]));
            App.WaitFor("cam_image: image cleared");
        }

        [Fact]
        public void Sound_WaveAndOpus_ArePlayedOnTheAudioTrack()
        {
            // One WAVEIN_BUFFER_SIZE buffer of a repeating i*7 byte pattern, so any dropped,
            // reordered or altered byte breaks the equality below.
            byte[] wave = new byte[CLIENT_AUDIO_CONST.WAVEIN_BUFFER_SIZE];
            for (int i = 0; i < wave.Length; i++)
                wave[i] = (byte)(i * 7);
            myServers.Send(Packets.AudioVideo(TOKEN_ID.AUDIO, 0, (ushort)PACKET.AUDIO_DATA_CODE.WAVE_48000_16_1, wave));
            // Polls up to 100 times at 50 ms (5 s) until the audio file holds at least the
            // buffer's length.
            for (int i = 0; i < 100 && App.Audio.Length < wave.Length; i++)
                System.Threading.Thread.Sleep(50);
            // WAVE_48000_16_1 data must reach the audio file unchanged, byte for byte.
            Assert.Equal(wave, App.Audio);

            var encoder = OpusCodecFactory.CreateEncoder(48000, 1, Concentus.Enums.OpusApplication.OPUS_APPLICATION_AUDIO);
            // 960 samples are 20 ms at 48 kHz, one Opus frame, of a 440 Hz sine at amplitude 8000.
            short[] tone = Enumerable.Range(0, 960).Select(i => (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 48000))).ToArray();
            byte[] opus = new byte[1000];
            int size = encoder.Encode(tone, 960, opus, opus.Length);
            myServers.Send(Packets.AudioVideo(TOKEN_ID.AUDIO, 0, (ushort)PACKET.AUDIO_DATA_CODE.OPUS_48000_16_1, opus.Take(size).ToArray()));
            for (int i = 0; i < 100 && App.Audio.Length < wave.Length + 1920; i++)
                System.Threading.Thread.Sleep(50);
            // The Opus frame decodes to 960 mono 16-bit samples, which are 1920 bytes appended
            // after the wave bytes.
            Assert.Equal(wave.Length + 1920, App.Audio.Length);
        }
    }
}
