// Stand-in for the app's FFmpeg H.264 decoder wrapper, handing on to libavcodec/libswscale through FFmpeg.AutoGen.
using System;
using System.IO;
using System.Linq;
using FFmpeg.AutoGen;

namespace FFmpeg
{
    public unsafe class H264Decoder : IDisposable
    {
        static readonly object ourLoadLock = new object();
        static bool ourLoaded;

        AVCodecContext* myContext;
        AVFrame* myFrame;
        AVPacket* myPacket;
        SwsContext* mySws;

        public H264Decoder(int fps, System.Drawing.Size size)
        {
            Load();
            AVCodec* codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
            if (codec == null)
                throw new InvalidOperationException("libavcodec has no H.264 decoder");
            // fps and size come from the stream itself; AVCodecContext's layout differs between FFmpeg 5.1 and 7.1, so leave it be.
            myContext = ffmpeg.avcodec_alloc_context3(codec);
            Check(ffmpeg.avcodec_open2(myContext, codec, null), "avcodec_open2");
            myFrame = ffmpeg.av_frame_alloc();
            myPacket = ffmpeg.av_packet_alloc();
        }

        /// <summary>Debian's FFmpeg 5.1 libraries: avcodec 59, avutil 57, swscale 6, in the multiarch lib folder.</summary>
        static void Load()
        {
            lock (ourLoadLock)
            {
                if (ourLoaded) return;
                var dirs = new[] { "/usr/lib", "/lib" }.Where(Directory.Exists)
                    .SelectMany(d => Directory.GetDirectories(d, "*-linux-gnu").Append(d))
                    .Append("/usr/local/lib");
                string dir = dirs.FirstOrDefault(d => File.Exists(Path.Combine(d, "libavcodec.so.59")));
                if (dir != null)
                    ffmpeg.RootPath = dir;
                ffmpeg.LibraryVersionMap["avcodec"] = 59;
                ffmpeg.LibraryVersionMap["avutil"] = 57;
                ffmpeg.LibraryVersionMap["swscale"] = 6;
                ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR);
                ourLoaded = true;
            }
        }

        /// <summary>One Annex-B access unit in; the picture as RGBA, or null while the decoder has none yet.</summary>
        public Android.Graphics.Bitmap DecodeImage(byte[] data)
        {
            if (myContext == null)
                throw new ObjectDisposedException(nameof(H264Decoder));
            Check(ffmpeg.av_new_packet(myPacket, data.Length), "av_new_packet");
            fixed (byte* src = data)
                Buffer.MemoryCopy(src, myPacket->data, data.Length, data.Length);
            int ret = ffmpeg.avcodec_send_packet(myContext, myPacket);
            ffmpeg.av_packet_unref(myPacket);
            if (ret < 0 && ret != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                Check(ret, "avcodec_send_packet");

            Android.Graphics.Bitmap bmp = null;
            while ((ret = ffmpeg.avcodec_receive_frame(myContext, myFrame)) >= 0)
            {
                bmp = ToBitmap(myFrame);
                ffmpeg.av_frame_unref(myFrame);
            }
            if (ret != ffmpeg.AVERROR(ffmpeg.EAGAIN) && ret != ffmpeg.AVERROR_EOF)
                Check(ret, "avcodec_receive_frame");
            return bmp;
        }

        Android.Graphics.Bitmap ToBitmap(AVFrame* frame)
        {
            int w = frame->width, h = frame->height;
            mySws = ffmpeg.sws_getCachedContext(mySws, w, h, (AVPixelFormat)frame->format,
                w, h, AVPixelFormat.AV_PIX_FMT_RGBA, ffmpeg.SWS_BILINEAR, null, null, null);
            if (mySws == null)
                throw new InvalidOperationException("sws_getCachedContext failed");
            var rgba = new byte[w * h * 4];
            fixed (byte* dst = rgba)
            {
                ffmpeg.sws_scale(mySws, frame->data, frame->linesize, 0, h,
                    new[] { dst, null, null, null }, new[] { w * 4, 0, 0, 0 });
            }
            var bmp = Android.Graphics.Bitmap.CreateBitmap(w, h, Android.Graphics.Bitmap.Config.Argb8888);
            bmp.CopyPixelsFromBuffer(Java.Nio.ByteBuffer.Wrap(rgba));
            return bmp;
        }

        static void Check(int ret, string what)
        {
            if (ret >= 0) return;
            var buf = stackalloc byte[256];
            ffmpeg.av_strerror(ret, buf, 256);
            throw new InvalidOperationException(what + ": " + new string((sbyte*)buf));
        }

        public void Dispose()
        {
            if (myContext == null) return;
            var context = myContext;
            ffmpeg.avcodec_free_context(&context);
            myContext = null;
            var frame = myFrame;
            ffmpeg.av_frame_free(&frame);
            myFrame = null;
            var packet = myPacket;
            ffmpeg.av_packet_free(&packet);
            myPacket = null;
            ffmpeg.sws_freeContext(mySws);
            mySws = null;
        }
    }
}
