using System;
using System.Collections.Generic;

namespace LansaLin.Client
{
    /// <summary>
    /// 수신된 오디오
    /// </summary>
    class TicksAudio
    {
        /// <summary>
        /// Ticks is the packet time; Data is the decoded audio.
        /// </summary>
        public readonly Int64 Ticks;
        public readonly byte[] Data;

        public TicksAudio(Int64 ticks, byte[] data)
        {
            this.Ticks = ticks; this.Data = data;
        }
    }


    /// <summary>
    /// 수신된 비디오
    /// </summary>
    class TicksVideo
    {
        public readonly Int64 Ticks;
        public readonly BitmapOutStruct Data;

        public TicksVideo(Int64 ticks, BitmapOutStruct data)
        {
            this.Ticks = ticks; this.Data = data;
        }
    }

    /// <summary>
    /// 사용자별 비디오와 오디오
    /// </summary>
    sealed class AudioVideoOutStruct
    {
        /// <summary>
        /// Pairs one decoded frame with the audio chunks that go with it for a single user.
        /// </summary>
        public readonly UInt32 UserKey;
        public readonly TicksVideo Video;
        public readonly LinkedList<TicksAudio> Audio;

        public AudioVideoOutStruct(UInt32 UserKey, TicksVideo Video, LinkedList<TicksAudio> Audio)
        {
            this.UserKey = UserKey;
            this.Video = Video;
            this.Audio = Audio;
        }
    }

    /// <summary>
    /// 디코딩된 비트맵
    /// </summary>
    sealed class BitmapOutStruct
    {
        public readonly PortBitmap Bitmap;

        public BitmapOutStruct(PortBitmap Bitmap)
        {
            this.Bitmap = Bitmap;
        }      
    }
}
