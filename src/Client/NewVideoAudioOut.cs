/*
 * Feeds one caster's decoded output to the screen and speaker: each Update passes the newest
 * camera frame to LansaLinCore and writes queued PCM to an AudioTrack that is made on the first
 * sound. The last frame and the track live between calls, and Stop, reached through Update(null,
 * 0), releases both.
 */
using Android.Media;
using LansaLin.Client;

namespace LansaLin
{
    /// <summary>
    /// Shows a caster's camera frames through LansaLinCore.onCamImage and plays its sound on an AudioTrack.
    /// </summary>
    internal class NewVideoAudioOut
    {
        readonly AVPanel myPanel;
        AudioTrack myAudioTrack;
        PortBitmap myLastVideo;

        public NewVideoAudioOut(AVPanel panel)
        {
            myPanel = panel;
        }

        /// <summary>
        /// Update(null, 0) stops the output; a null output on a running tick means nothing arrived.
        /// </summary>
        public void Update(AudioVideoOutStruct avo, long ElapsedTicks)
        {
            if (avo == null)
            {
                if (ElapsedTicks == 0)
                    Stop();
                return;
            }

            if (avo.Video != null)
            {
                // A frame without data still calls onCamImage, with null.
                PortBitmap bmp = avo.Video.Data == null ? null : avo.Video.Data.Bitmap;
                LansaLinCore.Instance().onCamImage(bmp == null ? null : bmp.ToBitmap());
                // The previous frame is disposed only after the new one is handed over, and the
                // new one stays held until the next frame replaces it.
                Utils.SafeDispose(ref myLastVideo);
                myLastVideo = bmp;
            }

            if (!avo.Audio.IsListEmpty())
            {
                if (myAudioTrack == null)
                {
                    int size = AudioTrack.GetMinBufferSize(CLIENT_AUDIO_CONST.SAMPLE_RATE, ChannelOut.Mono, Encoding.Pcm16bit);
                    myAudioTrack = new AudioTrack(Stream.Music, CLIENT_AUDIO_CONST.SAMPLE_RATE, ChannelOut.Mono, Encoding.Pcm16bit,
                        System.Math.Max(size, CLIENT_AUDIO_CONST.WAVEOUT_MAX_BUFFER_SIZE), AudioTrackMode.Stream);
                    myAudioTrack.Play();
                }
                foreach (TicksAudio ta in avo.Audio)
                {
                    if (ta.Data != null)
                        myAudioTrack.Write(ta.Data, 0, ta.Data.Length);
                }
            }
        }

        public void AudioFlush()
        {
            if (myAudioTrack != null)
            {
                myAudioTrack.Pause();
                // Flush drops queued audio only while the track is paused, hence the Pause before
                // it and the Play after.
                myAudioTrack.Flush();
                myAudioTrack.Play();
            }
        }

        void Stop()
        {
            if (myAudioTrack != null)
            {
                myAudioTrack.Stop();
                myAudioTrack.Release();
                myAudioTrack = null;
            }
            Utils.SafeDispose(ref myLastVideo);
        }
    }
}
