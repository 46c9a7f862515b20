// Stand-in for FragLabs' Opus wrapper (OpusDecoder over native libopus), handing on to Concentus.
using System;
using Concentus;

namespace FragLabs.Audio.Codecs
{
    public class OpusDecoder : IDisposable
    {
        const int MaxFrameMs = 120;

        IOpusDecoder myDecoder;
        readonly int myChannels;
        readonly short[] mySamples;

        OpusDecoder(int outputSampleRate, int outputChannels)
        {
            myDecoder = OpusCodecFactory.CreateDecoder(outputSampleRate, outputChannels);
            myChannels = outputChannels;
            mySamples = new short[outputSampleRate / 1000 * MaxFrameMs * outputChannels];
        }

        public static OpusDecoder Create(int outputSampleRate, int outputChannels)
        {
            return new OpusDecoder(outputSampleRate, outputChannels);
        }

        /// <summary>One Opus packet in, its samples out as 16-bit little-endian PCM.</summary>
        public byte[] Decode(byte[] inputOpusData)
        {
            if (myDecoder == null)
                throw new ObjectDisposedException(nameof(OpusDecoder));
            int frameSize = mySamples.Length / myChannels;
            int count = myDecoder.Decode(inputOpusData, mySamples, frameSize, false) * myChannels;
            var pcm = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                pcm[2 * i] = (byte)mySamples[i];
                pcm[2 * i + 1] = (byte)(mySamples[i] >> 8);
            }
            return pcm;
        }

        public void Dispose()
        {
            (myDecoder as IDisposable)?.Dispose();
            myDecoder = null;
        }
    }
}
