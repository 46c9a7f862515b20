// Stand-in for Android.Media.AudioTrack: the PCM it is given goes to a file instead of a speaker.
using System;
using System.IO;

namespace Android.Media
{
    public enum Stream
    {
        VoiceCall = 0,
        Music = 3,
    }

    public enum ChannelOut
    {
        Mono = 4,
        Stereo = 12,
    }

    public enum Encoding
    {
        Pcm16bit = 2,
    }

    public enum AudioTrackMode
    {
        Static = 0,
        Stream = 1,
    }

    public class AudioTrack : Java.Lang.Object
    {
        public const int ErrorBadValue = -2;
        public const int ErrorInvalidOperation = -3;

        static readonly object myFileLock = new object();
        volatile bool myReleased;

        /// <summary>
        /// Every argument is ignored and none is checked; Android throws IllegalArgumentException
        /// for an unsupported rate, channel mask, format or buffer size.
        /// </summary>
        public AudioTrack(Stream streamType, int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
        {
        }

        /// <summary>Two 20 ms periods of 16-bit PCM at this rate and channel count.</summary>
        public static int GetMinBufferSize(int sampleRateInHz, ChannelOut channelConfig, Encoding audioFormat)
        {
            if (sampleRateInHz <= 0)
                return ErrorBadValue;
            int channels = channelConfig == ChannelOut.Stereo ? 2 : 1;
            // Android asks the audio hardware; this stub uses a formula, so 44100 Hz stereo gives
            // 2 × 882 × 2 × 2 = 7056.
            return 2 * (sampleRateInHz / 50) * channels * 2;
        }

        public virtual void Play() { }
        public virtual void Pause() { }
        public virtual void Stop() { }
        public virtual void Flush() { }
        public virtual void Release() { myReleased = true; }

        /// <summary>Appends the bytes to the file named by ANDROID_AUDIO_FILE, when set; returns the count taken.</summary>
        public virtual int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (myReleased)
                return ErrorInvalidOperation;
            if (audioData == null || offsetInBytes < 0 || sizeInBytes < 0 || offsetInBytes + sizeInBytes > audioData.Length)
                return ErrorBadValue;
            string file = System.Environment.GetEnvironmentVariable("ANDROID_AUDIO_FILE");
            if (!string.IsNullOrEmpty(file))
            {
                lock (myFileLock)
                    using (var stream = new FileStream(file, FileMode.Append, FileAccess.Write))
                        stream.Write(audioData, offsetInBytes, sizeInBytes);
            }
            return sizeInBytes;
        }
    }
}
