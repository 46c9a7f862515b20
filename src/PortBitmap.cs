/*
 * Presents an Android Bitmap through a System.Drawing-style surface. The three pixel formats map
 * to Rgb565 or Argb8888. Factories build bitmaps from an existing bitmap, a fill colour, encoded
 * image bytes or raw pixel bytes. Copies and drawing go through a Canvas handed to PortGraphics.
 * An instance holds one bitmap that Dispose releases; ToBitmap returns that same object.
 */
using System;
using System.IO;
using Android.Graphics;
using Java.Nio;
using Size = System.Drawing.Size;

namespace LansaLin
{
    internal class PortBitmap : IDisposable
    {
        public enum PortPixelFormat
        {
            Format16bppRgb565,  //16bpp
            Format24bppRgb,     //24bpp
            Format32bppArgb,    //32bpp
        }

        private Bitmap myBitmap;
        private Size myBitmapSize;

        private PortBitmap(Bitmap bmp)
        {
            myBitmap = bmp;
            myBitmapSize = new Size(bmp.Width, bmp.Height);
        }

        /// <summary>
        /// NewBitmap returns null on failure; the object then holds a null bitmap with the given
        /// size.
        /// </summary>
        public PortBitmap(int w, int h, PortPixelFormat ppf)
        {
            myBitmap = NewBitmap(w, h, ppf);
            myBitmapSize = new Size(w, h);
        }

        public void Dispose()
        {
            Utils.SafeDispose(ref myBitmap);
        }

        public Bitmap ToBitmap()
        {
            return myBitmap;
        }

        /// <summary>
        /// Size comes from the field stored at construction, so it still reports the requested size
        /// when NewBitmap returned null. Width and Height read the bitmap itself.
        /// </summary>
        public Size Size => myBitmapSize;
        public int Width => myBitmap.Width;
        public int Height => myBitmap.Height;

        public PortGraphics GetGraphics()
        {
            // A new Canvas and PortGraphics are created on each call. Android only allows a Canvas
            // on a mutable bitmap.
            Canvas canvas = new Canvas(myBitmap);
            return new PortGraphics(canvas);
        }

        public static PortBitmap FromBitmap(Bitmap bmp)
        {
            if (bmp == null)
            {
                return null;
            }
            return new PortBitmap(bmp);
        }

        public static PortBitmap FromSingleColor(int w, int h, PortPixelFormat ppf, System.Drawing.Color color)
        {
            Bitmap bmp = NewBitmap(w, h, ppf);
            Canvas canvas = new Canvas(bmp);
            // The whole bitmap is filled with the colour, including its alpha.
            canvas.DrawColor(ToAndroidColor(color));
            canvas.Dispose();
            return new PortBitmap(bmp);
        }

        /// <summary>
        /// ストリームからビットマップを作成する。
        /// </summary>
        public static PortBitmap FromStream(MemoryStream ms)
        {
            byte[] data = ms.ToArray();
            // InMutable makes the decoded bitmap mutable, so GetGraphics and copies into it can
            // build a Canvas on it.
            BitmapFactory.Options options = new BitmapFactory.Options { InMutable = true };
            Bitmap bmp = BitmapFactory.DecodeByteArray(data, 0, data.Length, options);
            return new PortBitmap(bmp);
        }

        public static PortBitmap FromStream(int w, int h, byte[] data)
        {
            Bitmap bmp;
            BitmapFactory.Options options = new BitmapFactory.Options();
            bmp = BitmapFactory.DecodeByteArray(data, 0, data.Length, options);
            // Scaling happens only when the decoded size differs from w by h. For example, 100x50
            // decoded with 200x100 requested gives a stretched copy to exactly 200x100, and the
            // decoded original is disposed. The aspect ratio is not preserved.
            if (w != bmp.Width || h != bmp.Height)
            {
                Bitmap scaled = Bitmap.CreateScaledBitmap(bmp, w, h, true);
                Utils.SafeDispose(ref bmp);
                bmp = scaled;
            }
            return new PortBitmap(bmp);
        }

        /// <summary>
        /// バイト列からビットマップを作成する。
        /// </summary>
        public static PortBitmap FromPixelBuffer(int w, int h, PortPixelFormat ppf, byte[] data)
        {
            Bitmap bmp = NewBitmap(w, h, ppf);
            // Pixel data must match the bitmap config byte for byte: 2 bytes per pixel for Rgb565,
            // 4 (R, G, B, A) for Argb8888, so 24bpp B, G, R pixels are widened first.
            if (ppf == PortPixelFormat.Format24bppRgb)
            {
                byte[] rgba = new byte[w * h * 4];
                for (int i = 0; i < w * h; i++)
                {
                    // For one pixel, source bytes 10, 20, 30 (B, G, R) become 30, 20, 10, 255: the
                    // byte order is reversed and the pixel is made fully opaque.
                    rgba[i * 4] = data[i * 3 + 2];
                    rgba[i * 4 + 1] = data[i * 3 + 1];
                    rgba[i * 4 + 2] = data[i * 3];
                    rgba[i * 4 + 3] = 255;
                }
                data = rgba;
            }
            Java.Nio.Buffer buf = ByteBuffer.Wrap(data);
            // Rgb565 and 32bpp data is copied as is. The buffer must hold at least as many bytes
            // as the bitmap.
            bmp.CopyPixelsFromBuffer(buf);
            return new PortBitmap(bmp);
        }

        // Bitmap...WIDTHはピクセル数
        private static Bitmap NewBitmap(int w, int h, PortPixelFormat ppf)
        {
            try
            {
                // Only 2 bytes per pixel selects Rgb565.
                int bpp = GetBytesPerPixel(ppf);
                Bitmap.Config config = bpp == 2 ? Bitmap.Config.Rgb565 : Bitmap.Config.Argb8888;
                Bitmap bmp = Bitmap.CreateBitmap(w, h, config);
                return bmp;
            }
            catch
            {
                // Any failure in creating the bitmap returns null instead of throwing, so the
                // constructor can end up holding a null bitmap.
                return null;
            }
        }

        private static int GetBytesPerPixel(PortPixelFormat ppf)
        {
            switch (ppf)
            {
                case PortPixelFormat.Format16bppRgb565: return 2;
                case PortPixelFormat.Format24bppRgb: return 3;
                case PortPixelFormat.Format32bppArgb: return 4;
                default:
                    // For an unknown format this returns 0, which NewBitmap maps to Argb8888.
                    D.NeverHere();
                    return 0;
            }
        }

        public static PortBitmap BitmapClone(PortBitmap src, PortPixelFormat ppf)
        {
            // The destination is created in the requested format, and the source is drawn into it
            // at 0,0. The format change therefore happens by drawing.
            PortBitmap dst = new PortBitmap(src.Width, src.Height, ppf);
            BitmapCopyTo(src.myBitmap, dst.myBitmap, 0, 0);
            return dst;
        }

        public static void BitmapCopyTo(PortBitmap src, PortGraphics dst, int SrcLeft, int SrcTop)
        {
            PortGraphics.BitmapCopyTo(src.myBitmap, dst, SrcLeft, SrcTop);
        }

        public static void BitmapCopyTo(PortBitmap src, PortBitmap dst, int SrcLeft, int SrcTop)
        {
            BitmapCopyTo(src.myBitmap, dst.myBitmap, SrcLeft, SrcTop);
        }

        public static void BitmapCopyTo(Bitmap src, Bitmap dst, int SrcLeft, int SrcTop)
        {
            try
            {
                Canvas dstGraphics = new Canvas(dst);
                PortGraphics.BitmapCopyTo(src, dstGraphics, SrcLeft, SrcTop);
                // The Canvas is disposed once the copy is done. Exceptions are logged at ERROR and
                // swallowed, so the caller gets no signal of failure.
                Utils.SafeDispose(ref dstGraphics);
            }
            catch (Exception e)
            {
                D.Dump(D.LEVEL.ERROR, e);
            }
        }

        /// <summary>
        /// ビットマップを拡大縮小する。
        /// 拡大はしない。
        /// </summary>
        /// <returns>成功したとき、拡大縮小された新規ビットマップ<para/>
        /// 失敗したとき、null</returns>
        public static Bitmap BitmapScaleDown(Bitmap bitmap, int length)
        {
            if (bitmap == null)
            {
                return null;
            }
            try
            {
                // The smaller of the two ratios fits both sides within length, and capping at 1
                // prevents enlargement. For example, 400x200 with length 100 gives min(0.25, 0.5)
                // = 0.25, so the result is 100x50.
                float scale = Math.Min((float)length / bitmap.Width, (float)length / bitmap.Height);
                scale = Math.Min(1.0f, scale);

                // Truncation can produce 0. For example, 1000x1 with length 100 gives a height of
                // 0, CreateScaledBitmap throws, and the method returns null.
                int w = (int)(scale * bitmap.Width);
                int h = (int)(scale * bitmap.Height);

                Bitmap copy = Bitmap.CreateScaledBitmap(bitmap, w, h, true);
                return copy;
            }
            catch
            {
                return null;
            }
        }

        public static Color ToAndroidColor(System.Drawing.Color color)
        {
            // The Android Color constructor takes red, green, blue and then alpha, so alpha goes
            // last here.
            return new Color(color.R, color.G, color.B, color.A);
        }
    }
}
