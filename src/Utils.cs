/*
 * Collects general helpers: disposing and clearing through ref so the caller's field ends up null,
 * timing against a stopwatch started with the type, path and display formatting, little-endian
 * integer packing into byte arrays, deflate decompression, MD5, and speed change of 16-bit PCM.
 * The Put writers and Int readers use the same byte order, so a value written by one reads back
 * unchanged through the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace LansaLin
{
    internal static class Utils
    {
        static readonly Stopwatch myAppWatch = Stopwatch.StartNew();

        public static void SafeDispose<T>(ref T obj) where T : class, IDisposable
        {
            T o = obj;
            // The field is cleared before Dispose, so it is null afterwards even if Dispose
            // throws, and that exception goes to D.Dump instead of being raised.
            obj = null;
            try
            {
                if (o != null)
                    o.Dispose();
            }
            catch (Exception e)
            {
                D.Dump(D.LEVEL.ERROR, e);
            }
        }

        public static void SafeClear<T>(ref LinkedList<T> list)
        {
            if (list != null)
                list.Clear();
            list = null;
        }

        public static bool IsArrayEmpty<T>(T[] arr)
        {
            return arr == null || arr.Length == 0;
        }

        public static bool IsListEmpty<T>(this LinkedList<T> list)
        {
            return list == null || list.Count == 0;
        }

        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dic, TKey key)
        {
            TValue value;
            return dic.TryGetValue(key, out value) ? value : default(TValue);
        }

        public static int GetElapsedNow(this DateTime from)
        {
            // The span is capped at int.MaxValue ms, about 24.8 days, and a from in the future
            // gives a negative value.
            return (int)Math.Min((DateTime.Now - from).TotalMilliseconds, int.MaxValue);
        }

        public static long AppMilliSec
        {
            get { return myAppWatch.ElapsedMilliseconds; }
        }

        public static TimeSpan MilliSec2TimeSpan(long ms)
        {
            return TimeSpan.FromMilliseconds(ms);
        }

        /// <summary>
        /// Joins dir and sub into a folder path that ends with separator: ("a", "b", '/') gives "a/b/".
        /// </summary>
        public static string MakePath(string dir, string sub, char separator)
        {
            // Separators are trimmed and added back once: ("a/", "/b/", '/') gives "a/b/", and a
            // null or empty sub gives "a/".
            string path = dir.TrimEnd(separator) + separator;
            if (!string.IsNullOrEmpty(sub))
                path += sub.Trim(separator) + separator;
            return path;
        }

        public static void MakeDirPath(string file)
        {
            // Only the parent folder is made; a path whose directory is empty or null, such as a
            // root, makes nothing.
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }

        public static string GetExeName()
        {
            // ProcessPath can be null, and then the app domain's name is used.
            return Path.GetFileName(Environment.ProcessPath ?? AppDomain.CurrentDomain.FriendlyName);
        }

        public static string GetNowString(bool WithDate)
        {
            return GetDateTimeString(DateTime.Now, WithDate);
        }

        public static string GetDateTimeString(DateTime dt, bool WithDate)
        {
            return dt.ToString(WithDate ? "yyyy-MM-dd HH:mm:ss.fff" : "HH:mm:ss.fff");
        }

        /// <summary>
        /// Byte counts for people: 1536 gives "1.50K", padded on the left to width.
        /// </summary>
        public static string IntToMegaStr(long value, int width)
        {
            string[] units = { "", "K", "M", "G", "T" };
            double v = value;
            int unit = 0;
            // Division stops at T: 1048576 gives "1.00M", and anything under 1024 is printed as
            // the plain integer.
            while (Math.Abs(v) >= 1024 && unit < units.Length - 1)
            {
                v /= 1024;
                unit++;
            }
            string str = unit == 0 ? value.ToString() : v.ToString("0.00") + units[unit];
            return str.PadLeft(width);
        }

        public static void PutInt16(byte[] buf, int offset, short v)
        {
            buf[offset] = (byte)v;
            // Little-endian, low byte first, so 0x1234 writes 34 then 12.
            buf[offset + 1] = (byte)(v >> 8);
        }

        public static void PutInt16(byte[] buf, int offset, ushort v)
        {
            // The cast keeps the bit pattern, so 65535 writes FF FF.
            PutInt16(buf, offset, (short)v);
        }

        public static void PutInt32(byte[] buf, int offset, int v)
        {
            for (int i = 0; i < 4; i++)
                buf[offset + i] = (byte)(v >> (8 * i));
        }

        public static void PutInt64(byte[] buf, int offset, long v)
        {
            for (int i = 0; i < 8; i++)
                buf[offset + i] = (byte)(v >> (8 * i));
        }

        public static short Int16(byte[] buf, int offset)
        {
            return (short)(buf[offset] | (buf[offset + 1] << 8));
        }

        public static ushort Int16u(byte[] buf, int offset)
        {
            return (ushort)Int16(buf, offset);
        }

        public static int Int32(byte[] buf, int offset)
        {
            return buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24);
        }

        public static long Int64(byte[] buf, int offset)
        {
            // The cast to uint stops the low half's sign from spreading: without it a low word of
            // FF FF FF FF would read as -1 and wipe the high half in the OR.
            return (uint)Int32(buf, offset) | ((long)Int32(buf, offset + 4) << 32);
        }

        public static void ArrayClear(byte[] arr)
        {
            Array.Clear(arr, 0, arr.Length);
        }

        public static byte[] Decompress(byte[] data)
        {
            using (var input = new MemoryStream(data))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                // Expects raw deflate data, as DeflateStream reads it, with no zlib or gzip
                // header.
                deflate.CopyTo(output);
                return output.ToArray();
            }
        }

        public static byte[] GetMD5(byte[] data)
        {
            return MD5.HashData(data);
        }

        public static bool IsArrayEqual(byte[] lhs, byte[] rhs)
        {
            // Two nulls count as equal, and one null as unequal.
            if (lhs == null || rhs == null)
                return lhs == rhs;
            return lhs.AsSpan().SequenceEqual(rhs);
        }

        /// <summary>
        /// Resamples 16-bit PCM so that it plays in 1/speed of the time: speed 2 keeps every other sample.
        /// </summary>
        public static byte[] ApplyAudio16Speed(byte[] pcm, float speed)
        {
            int inCount = pcm.Length / 2;
            // For example, 4 samples (8 bytes) at speed 1.5 give 2 output samples, taken from
            // source samples 0 and 1 (1.5 truncated).
            int outCount = (int)(inCount / speed);
            byte[] ret = new byte[outCount * 2];
            for (int i = 0; i < outCount; i++)
            {
                // The clamp keeps each read inside pcm when rounding reaches past the end; a
                // trailing odd byte is dropped.
                int src = Math.Min((int)(i * speed), inCount - 1);
                ret[i * 2] = pcm[src * 2];
                ret[i * 2 + 1] = pcm[src * 2 + 1];
            }
            return ret;
        }
    }
}
