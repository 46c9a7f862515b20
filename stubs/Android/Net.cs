// Stand-in for Android.Net.Uri: parsed by Android's own rules, the string kept as given.
using System;
using System.Text;

namespace Android.Net
{
    /// <summary>Like Android's string URI: parts are cut from the string as given, and nothing is normalised or checked.</summary>
    public class Uri : Java.Lang.Object
    {
        readonly string myString;

        Uri(string uriString) { myString = uriString; }

        public static Uri Parse(string uriString)
        {
            // Android's parse throws NullPointerException for null, which Xamarin surfaces as
            // Java.Lang.NullPointerException; this stub throws ArgumentNullException instead.
            if (uriString == null)
                throw new ArgumentNullException(nameof(uriString));
            return new Uri(uriString);
        }

        int SchemeSeparator => myString.IndexOf(':');

        int FragmentSeparator => myString.IndexOf('#', Math.Max(0, SchemeSeparator));

        public virtual string Scheme
        {
            get
            {
                int ssi = SchemeSeparator;
                return ssi == -1 ? null : myString.Substring(0, ssi);
            }
        }

        /// <summary>True when the part after the scheme does not start with '/', as in "mailto:x".</summary>
        public virtual bool IsOpaque
        {
            get
            {
                int ssi = SchemeSeparator;
                if (ssi == -1) return false;
                if (myString.Length == ssi + 1) return true;
                return myString[ssi + 1] != '/';
            }
        }

        /// <summary>userinfo@host:port as in the string, or null when no "//" follows the scheme.</summary>
        public virtual string EncodedAuthority
        {
            get
            {
                int ssi = SchemeSeparator;
                if (myString.Length <= ssi + 2 || myString[ssi + 1] != '/' || myString[ssi + 2] != '/')
                    return null;
                int end = ssi + 3;
                while (end < myString.Length && "/\\?#".IndexOf(myString[end]) == -1)
                    end++;
                return myString.Substring(ssi + 3, end - (ssi + 3));
            }
        }

        /// <summary>The authority decoded, as Android's getAuthority gives it.</summary>
        public virtual string Authority
        {
            get
            {
                var authority = EncodedAuthority;
                return authority == null ? null : Decode(authority);
            }
        }

        public virtual string Host
        {
            get
            {
                var authority = EncodedAuthority;
                if (authority == null) return null;
                int userInfoEnd = authority.LastIndexOf('@');
                int port = PortSeparator(authority);
                string host = port == -1
                    ? authority.Substring(userInfoEnd + 1)
                    : authority.Substring(userInfoEnd + 1, port - (userInfoEnd + 1));
                return Decode(host);
            }
        }

        static int PortSeparator(string authority)
        {
            for (int i = authority.Length - 1; i >= 0; i--)
            {
                char c = authority[i];
                if (c == ':') return i;
                if (c < '0' || c > '9') return -1;
            }
            return -1;
        }

        /// <summary>The path as in the string; null for an opaque URI.</summary>
        public virtual string EncodedPath
        {
            get
            {
                int ssi = SchemeSeparator;
                if (ssi > -1 && (ssi + 1 == myString.Length || myString[ssi + 1] != '/'))
                    return null;
                int length = myString.Length;
                int start;
                if (length > ssi + 2 && myString[ssi + 1] == '/' && myString[ssi + 2] == '/')
                {
                    start = ssi + 3;
                    while (start < length)
                    {
                        char c = myString[start];
                        if (c == '?' || c == '#') return "";
                        if (c == '/' || c == '\\') break;
                        start++;
                    }
                }
                else
                {
                    start = ssi + 1;
                }
                int end = start;
                while (end < length && myString[end] != '?' && myString[end] != '#')
                    end++;
                return myString.Substring(start, end - start);
            }
        }

        /// <summary>The query as in the string, without the '?'; null when there is none.</summary>
        public virtual string EncodedQuery
        {
            get
            {
                int qsi = myString.IndexOf('?', Math.Max(0, SchemeSeparator));
                if (qsi == -1) return null;
                int fsi = FragmentSeparator;
                if (fsi == -1) return myString.Substring(qsi + 1);
                if (fsi < qsi) return null;
                return myString.Substring(qsi + 1, fsi - qsi - 1);
            }
        }

        public override string ToString() { return myString; }

        /// <summary>Percent-decoding as UTF-8; '+' stays '+', and a broken escape gives U+FFFD.</summary>
        public static string Decode(string s)
        {
            if (s == null) return null;
            var builder = new StringBuilder(s.Length);
            var bytes = new byte[s.Length];
            int count = 0;
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i++];
                if (c != '%')
                {
                    Flush(builder, bytes, ref count);
                    builder.Append(c);
                    continue;
                }
                int hi = i < s.Length ? HexValue(s[i++]) : -1;
                int lo = hi >= 0 && i < s.Length ? HexValue(s[i++]) : -1;
                if (lo < 0)
                {
                    Flush(builder, bytes, ref count);
                    builder.Append('\uFFFD');
                    continue;
                }
                bytes[count++] = (byte)(hi * 16 + lo);
            }
            Flush(builder, bytes, ref count);
            return builder.ToString();
        }

        static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        static void Flush(StringBuilder builder, byte[] bytes, ref int count)
        {
            if (count == 0) return;
            builder.Append(Encoding.UTF8.GetString(bytes, 0, count));
            count = 0;
        }
    }
}
