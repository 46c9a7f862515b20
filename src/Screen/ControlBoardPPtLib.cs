/*
 * Defines a block grid that splits a screen of up to 8192 × 8192 pixels into 32-pixel squares, the
 * flag bits that describe how a block is packed, and PackLib.Unpack, which turns a packed block
 * back into raw pixels. A block index holds the row in its high byte and the column in its low
 * byte. Unpack first inflates the data if the deflate bit is set, then expands it according to the
 * mode in the low five flag bits.
 */
using System;
using System.Drawing;

namespace LansaLin.Screen
{
    /// <summary>
    /// Same block grid and index mapping as SCREEN_CONST.
    /// </summary>
    public static class VIDEO_CONST
    {
        public const int MAX_WIDTH = 8192;
        public const int MAX_HEIGHT = 8192;
        public const int BLOCK_SIZE = 32;
        /// <summary>
        /// 8192 / 32 = 256 columns and 256 rows, so each coordinate fits in one byte of the index.
        /// </summary>
        const int X_COUNT = MAX_WIDTH / BLOCK_SIZE;
        const int Y_COUNT = MAX_HEIGHT / BLOCK_SIZE;


        public static UInt16 PointToIndex(int x, int y)
        {
            int cx = x / BLOCK_SIZE;
            int cy = y / BLOCK_SIZE;
            if (cx < 0 || cx >= X_COUNT || cy < 0 || cy >= Y_COUNT)
            {
                D.Assert(false);
                return UInt16.MaxValue;
            }
            return (UInt16)((((byte)(cy & 0xFF)) << 8) | (cx & 0xFF));
        }
        public static Point IndexToPoint(int idx)
        {
            int cy = (idx >> 8) & 0xFF;
            int cx = (idx) & 0xFF;
            return new Point(cx * BLOCK_SIZE, cy * BLOCK_SIZE);
        }
    }
    public static class SCREEN_CONST
    {
        public const int MAX_WIDTH = 8192;
        public const int MAX_HEIGHT = 8192;
        public const int BLOCK_SIZE = 32;
        const int X_COUNT = MAX_WIDTH / BLOCK_SIZE;
        const int Y_COUNT = MAX_HEIGHT / BLOCK_SIZE;

        public static readonly Color TRANSPARENCY_KEY = Color.FromArgb(0xBF, 0xC0, 0xBF);

        public const int GRABBER_SLEEP_MINIMUM = 50;
        public const int GRABBER_SLEEP_NORMAL = 500;
        /// <summary>
        /// Upper limit in milliseconds between a decode request and the decode in BitmapCache.
        /// </summary>
        public const int BITMAP_DECODE_MAX_WAIT = 1000 * 2/*secs*/;

        /// <summary>
        /// Maps a pixel to the index of the block containing it. Example: (100, 70) gives column 3,
        /// row 2, index 0x0203 = 515. A point beyond the grid returns UInt16.MaxValue.
        /// </summary>
        public static UInt16 PointToIndex(int x, int y)
        {
            int cx = x / BLOCK_SIZE;
            int cy = y / BLOCK_SIZE;
            if (cx < 0 || cx >= X_COUNT || cy < 0 || cy >= Y_COUNT)
            {
                D.Assert(false);
                return UInt16.MaxValue;
            }
            return (UInt16)((((byte)(cy & 0xFF)) << 8) | (cx & 0xFF));
        }
        /// <summary>
        /// Returns the block's top-left pixel, so 515 gives (96, 64); only the low 16 bits of idx
        /// are used.
        /// </summary>
        public static Point IndexToPoint(int idx)
        {
            int cy = (idx >> 8) & 0xFF;
            int cx = (idx) & 0xFF;
            return new Point(cx * BLOCK_SIZE, cy * BLOCK_SIZE);
        }

        /// <summary>
        /// These bits share one 32-bit word with the mode in bits 0–4: 16BIT selects 2 bytes per
        /// pixel instead of 3, MD5 marks an attached digest, and C_DEFLATE marks compressed data.
        /// </summary>
        public const uint SC_TYPE_16BIT = 0x40000000;
        public const uint SC_TYPE_MD5 = 0x20000000;
        public const uint SC_TYPE_C_DEFLATE = 0x01000000;

        public const uint SC_TYPE_RAW = 0;

        /// <summary>
        /// Indexed modes store a palette and then packed per-pixel indexes; the index width limits
        /// palette use to 256, 16, 4 or 2 entries.
        /// </summary>
        public const uint SC_TYPE_256COLOR_INDEX = 1;
        public const uint SC_TYPE_16COLOR_INDEX = 2;
        public const uint SC_TYPE_4COLOR_INDEX = 3;
        public const uint SC_TYPE_2COLOR_INDEX = 4;
        public const uint SC_TYPE_1COLOR = 5;

        public const uint SC_TYPE_MODE_BITMASK = 0x0000001F;
    }
    public class PackLib
    {
        /// <summary>
        /// One packed block as received: flags, data and an optional digest.
        /// </summary>
        public class UnpackStruct
        {
            public readonly uint flag;
            public readonly byte[] data;
            public readonly byte[] md5;
            public UnpackStruct(uint flag, byte[] data, byte[] md5)
            {
                this.flag = flag;
                this.data = data;
                this.md5 = md5;
            }
        }
        /// <summary>
        /// False for null data or a negative length.
        /// </summary>
        private static bool HasLength(byte[] body, int length)
        {
            return body != null && length >= 0 && body.Length >= length;
        }
        /// <summary>
        /// Returns the pixels of one block, PixelCount × bpp bytes for the indexed and single-color
        /// modes. It returns null on short data, an out-of-range index or an unknown mode. RAW
        /// returns the data, inflated if flagged, without a length check.
        /// </summary>
        public static byte[] Unpack(UnpackStruct unp, int PixelCount)
        {
            uint flag = unp.flag;
            byte[] body = unp.data;

            bool Need_MD5 = ((flag & SCREEN_CONST.SC_TYPE_MD5) != 0);
            int bpp = ((flag & SCREEN_CONST.SC_TYPE_16BIT) != 0) ? 2 : 3;

            if ((flag & SCREEN_CONST.SC_TYPE_C_DEFLATE) != 0)
            {
                body = Utils.Decompress(body);
            }

            byte[] body2 = null;
            uint kind = flag & SCREEN_CONST.SC_TYPE_MODE_BITMASK;
            switch (kind)
            {
                case SCREEN_CONST.SC_TYPE_RAW:
                    {
                        body2 = body;
                    }
                    break;
                case SCREEN_CONST.SC_TYPE_256COLOR_INDEX:
                    {
                        if (!HasLength(body, 1)) { return null; }
                        // The first byte stores the palette size minus one, giving 1 to 256
                        // entries; entries of bpp bytes follow, then one index byte per pixel.
                        // Example: palSize 4 and bpp 2 put the palette at bytes 1–8 and pixel 0's
                        // index at byte 9.
                        int palSize = body[0] + 1;
                        if (!HasLength(body, 1 + (palSize * bpp) + PixelCount)) { return null; }
                        body2 = new byte[PixelCount * bpp];
                        for (int i = 0; i < PixelCount; i++)
                        {
                            int target = 1 + (palSize * bpp) + (i);
                            int index = body[target];
                            if (index >= palSize) { return null; }
                            Array.Copy(body, 1 + (index * bpp), body2, (i * bpp), bpp);
                        }
                    }
                    break;
                case SCREEN_CONST.SC_TYPE_16COLOR_INDEX:
                    {
                        if (!HasLength(body, 1)) { return null; }
                        int palSize = body[0] + 1;
                        if (!HasLength(body, 1 + (palSize * bpp) + (PixelCount + 1) / 2)) { return null; }
                        body2 = new byte[PixelCount * bpp];
                        for (int i = 0; i < PixelCount; i++)
                        {
                            int target = 1 + (palSize * bpp) + (i / 2);
                            // Two pixels per byte, low nibble first: pixel 0 uses bits 0–3 and
                            // pixel 1 uses bits 4–7 of the same byte.
                            int index = (body[target] >> ((i % 2) * 4)) & 0x0F;
                            if (index >= palSize) { return null; }
                            Array.Copy(body, 1 + (index * bpp), body2, (i * bpp), bpp);
                        }
                    }
                    break;
                case SCREEN_CONST.SC_TYPE_4COLOR_INDEX:
                    {
                        if (!HasLength(body, 1)) { return null; }
                        int palSize = body[0] + 1;
                        if (!HasLength(body, 1 + (palSize * bpp) + (PixelCount + 3) / 4)) { return null; }
                        body2 = new byte[PixelCount * bpp];
                        for (int i = 0; i < PixelCount; i++)
                        {
                            int target = 1 + (palSize * bpp) + (i / 4);
                            // Four pixels per byte, lowest bit pair first; pixel 5 reads bits 2–3
                            // of the second index byte.
                            int index = (body[target] >> ((i % 4) * 2)) & 0x03;
                            if (index >= palSize) { return null; }
                            Array.Copy(body, 1 + (index * bpp), body2, (i * bpp), bpp);
                        }
                    }
                    break;
                case SCREEN_CONST.SC_TYPE_2COLOR_INDEX:
                    {
                        // No count byte here: the two palette entries start at offset 0, and each
                        // pixel is one bit, lowest first, so no index can exceed the palette.
                        int palSize = 2;
                        if (!HasLength(body, (palSize * bpp) + (PixelCount + 7) / 8)) { return null; }
                        body2 = new byte[PixelCount * bpp];
                        for (int i = 0; i < PixelCount; i++)
                        {
                            int target = (palSize * bpp) + (i / 8);
                            int index = (body[target] >> ((i % 8))) & 0x01;
                            Array.Copy(body, index * bpp, body2, (i * bpp), bpp);
                        }
                    }
                    break;
                case SCREEN_CONST.SC_TYPE_1COLOR:
                    {
                        // The first bpp bytes hold one color, which is repeated for every pixel.
                        if (!HasLength(body, bpp)) { return null; }
                        body2 = new byte[PixelCount * bpp];
                        for (int i = 0; i < PixelCount; i++)
                        {
                            Array.Copy(body, 0, body2, (i * bpp), bpp);
                        }
                    }
                    break;
                default:
                    D.NeverHere();
                    return null;
            }

            // Check Md5.
            if (unp.md5 != null)
            {
                // The digest covers the expanded pixels, not the packed or compressed data.
                byte[] cal = Utils.GetMD5(body2);
                D.Assert(Utils.IsArrayEqual(unp.md5, cal));
            }

            return body2;
        }

    }

}
