// Stand-in for Android.Graphics: Bitmap, Canvas, Paint and Path drawn with SkiaSharp.
using System;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        public byte R, G, B, A;

        public Color(int r, int g, int b, int a)
        {
            R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a;
        }

        public static Color Transparent => new Color(0, 0, 0, 0);

        internal SKColor ToSK() { return new SKColor(R, G, B, A); }
    }

    public class Bitmap : Java.Lang.Object
    {
        public enum Config { Argb8888, Rgb565 }
        public enum CompressFormat { Png, Jpeg }

        internal readonly SKBitmap mySK;
        internal bool myImmutable;

        internal Bitmap(SKBitmap sk) { mySK = sk; }

        public int Width => mySK.Width;
        public int Height => mySK.Height;
        public int ByteCount => mySK.ByteCount;

        /// <summary>Argb8888 keeps its pixels as the bytes R, G, B, A; Rgb565 as 16-bit words.</summary>
        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0)
                throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
            var info = config == Config.Rgb565
                ? new SKImageInfo(width, height, SKColorType.Rgb565, SKAlphaType.Opaque)
                : new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
            var sk = new SKBitmap(info);
            sk.Erase(SKColors.Transparent);
            return new Bitmap(sk);
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (dstWidth <= 0 || dstHeight <= 0)
                throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
            var sk = new SKBitmap(new SKImageInfo(dstWidth, dstHeight, src.mySK.ColorType, src.mySK.AlphaType));
            src.mySK.ScalePixels(sk, filter ? new SKSamplingOptions(SKFilterMode.Linear) : new SKSamplingOptions(SKFilterMode.Nearest));
            return new Bitmap(sk);
        }

        public void CopyPixelsFromBuffer(Java.Nio.Buffer src)
        {
            int count = mySK.ByteCount;
            if (src.Remaining() < count)
                throw new Java.Lang.RuntimeException("Buffer not large enough for pixels");
            System.Runtime.InteropServices.Marshal.Copy(src.myArray, src.myPosition, mySK.GetPixels(), count);
            src.myPosition += count;
            mySK.NotifyPixelsChanged();
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // Quality is passed on unchecked; Android throws IllegalArgumentException when it lies
            // outside 0 to 100.
            using (var data = mySK.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality))
            {
                if (data == null) return false;
                data.SaveTo(stream);
                return true;
            }
        }
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InMutable { get; set; }
        }

        /// <summary>Decodes a drawable that the app packs as an embedded Resources/drawable/NAME.png.</summary>
        public static Bitmap DecodeResource(Android.Content.Res.Resources res, int id)
        {
            // The res argument is never read, and the bitmap keeps the PNG's own pixel size.
            // Android reads the drawable through res and scales it to the screen density.
            var found = Android.Resource.FindName("Drawable", id);
            if (found == null) return null;
            string name = found.Item1.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("drawable." + found.Item2 + ".png"));
            if (name == null) return null;
            using (var s = found.Item1.GetManifestResourceStream(name))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return DecodeByteArray(ms.ToArray(), 0, (int)ms.Length, null);
            }
        }

        /// <summary>Decodes an encoded image (JPEG, PNG, ...) into an Argb8888 bitmap, immutable unless opts.InMutable; null when the bytes are no image.</summary>
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            // An offset or length outside data makes the span constructor throw
            // ArgumentOutOfRangeException, where Android throws ArrayIndexOutOfBoundsException.
            using (var decoded = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length)))
            {
                if (decoded == null) return null;
                var sk = new SKBitmap(new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
                if (!decoded.CopyTo(sk, SKColorType.Rgba8888))
                    using (var c = new SKCanvas(sk)) c.DrawBitmap(decoded, 0, 0);
                return new Bitmap(sk) { myImmutable = opts == null || !opts.InMutable };
            }
        }
    }

    public class Xfermode : Java.Lang.Object
    {
        internal SKBlendMode myMode;
    }

    public class PorterDuff
    {
        public enum Mode { Clear, Src, SrcOver }

        internal static SKBlendMode ToSK(Mode m)
        {
            return m == Mode.Clear ? SKBlendMode.Clear : m == Mode.Src ? SKBlendMode.Src : SKBlendMode.SrcOver;
        }
    }

    public class PorterDuffXfermode : Xfermode
    {
        public PorterDuffXfermode(PorterDuff.Mode mode) { myMode = PorterDuff.ToSK(mode); }
    }

    public class Paint : Java.Lang.Object
    {
        public enum Style { Fill, Stroke, FillAndStroke }

        internal readonly SKPaint mySK = new SKPaint { IsAntialias = false };
        float myTextSize = 12;

        public Color Color
        {
            get { var c = mySK.Color; return new Color(c.Red, c.Green, c.Blue, c.Alpha); }
            set { mySK.Color = value.ToSK(); }
        }
        public float TextSize { get { return myTextSize; } set { myTextSize = value; } }
        public float StrokeWidth { get { return mySK.StrokeWidth; } set { mySK.StrokeWidth = value; } }
        public bool AntiAlias { get { return mySK.IsAntialias; } set { mySK.IsAntialias = value; } }

        public void SetStyle(Style style)
        {
            mySK.Style = style == Style.Fill ? SKPaintStyle.Fill : style == Style.Stroke ? SKPaintStyle.Stroke : SKPaintStyle.StrokeAndFill;
        }

        public Xfermode SetXfermode(Xfermode mode)
        {
            mySK.BlendMode = mode == null ? SKBlendMode.SrcOver : mode.myMode;
            return mode;
        }
    }

    public class Path : Java.Lang.Object
    {
        public enum Direction { Cw, Ccw }

        internal readonly SKPath mySK = new SKPath();

        public void MoveTo(float x, float y) { mySK.MoveTo(x, y); }
        public void LineTo(float x, float y) { mySK.LineTo(x, y); }
        public void Close() { mySK.Close(); }
        public void AddRect(float left, float top, float right, float bottom, Direction dir)
        {
            mySK.AddRect(new SKRect(left, top, right, bottom), dir == Direction.Cw ? SKPathDirection.Clockwise : SKPathDirection.CounterClockwise);
        }
        public void AddOval(float left, float top, float right, float bottom, Direction dir)
        {
            mySK.AddOval(new SKRect(left, top, right, bottom), dir == Direction.Cw ? SKPathDirection.Clockwise : SKPathDirection.CounterClockwise);
        }
    }

    public class Canvas : Java.Lang.Object
    {
        readonly SKCanvas mySK;

        public Canvas(Bitmap bitmap)
        {
            if (bitmap.myImmutable)
                throw new Java.Lang.IllegalStateException("Immutable bitmap passed to Canvas constructor");
            mySK = new SKCanvas(bitmap.mySK);
        }

        public void DrawColor(Color color) { mySK.DrawColor(color.ToSK(), SKBlendMode.SrcOver); mySK.Flush(); }
        public void DrawColor(Color color, PorterDuff.Mode mode) { mySK.DrawColor(color.ToSK(), PorterDuff.ToSK(mode)); mySK.Flush(); }
        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint) { mySK.DrawLine(startX, startY, stopX, stopY, paint.mySK); mySK.Flush(); }
        public void DrawRect(float left, float top, float right, float bottom, Paint paint) { mySK.DrawRect(new SKRect(left, top, right, bottom), paint.mySK); mySK.Flush(); }
        public void DrawOval(float left, float top, float right, float bottom, Paint paint) { mySK.DrawOval(new SKRect(left, top, right, bottom), paint.mySK); mySK.Flush(); }
        public void DrawPath(Path path, Paint paint) { mySK.DrawPath(path.mySK, paint.mySK); mySK.Flush(); }

        public void DrawText(string text, float x, float y, Paint paint)
        {
            using (var font = new SKFont(SKTypeface.Default, paint.TextSize))
                mySK.DrawText(text, x, y, SKTextAlign.Left, font, paint.mySK);
            mySK.Flush();
        }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            mySK.DrawBitmap(bitmap.mySK, left, top, paint == null ? null : paint.mySK);
            mySK.Flush();
        }
    }
}
