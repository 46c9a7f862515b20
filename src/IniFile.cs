/*
 * Reads and writes Windows INI files through the kernel32 private-profile functions, always
 * against the single path fixed in the constructor. The typed getters all go through GetString.
 * Each one turns a missing, blank or unparsable value, or any exception, into the caller's
 * default, so callers never see a failure. WriteString writes only when the stored value differs.
 * GetKeyValuesInSection parses a whole section from the raw block of null-terminated entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace LansaLin
{
    public class IniFile
    {
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(
            String section,
            String key,
            String def,
            StringBuilder retVal,
            int size,
            String filePath
        );

        [DllImport("kernel32.dll")]
        private static extern long WritePrivateProfileString(
            String section,
            String key,
            String val,
            String filePath
        );

        [DllImport("kernel32.dll")]
        private static extern uint GetPrivateProfileSection(
            string lpAppName,
            byte[] lpReturnedString,
            uint nSize,
            string lpFileName
        );

        private String myFilePath;

        public IniFile(String FilePath)
        {
            myFilePath = FilePath;
            // A bare file name gets a ".\" prefix so that the profile functions resolve it against
            // the current directory. A path that already contains a backslash is kept as given.
            if (0 <= myFilePath.IndexOf('\\') == false)
            {
                myFilePath = ".\\" + myFilePath;
            }
        }

        public String GetString(String section, String key)
        {
            try
            {
                // The buffer holds 2000 characters, so a longer value comes back truncated.
                var retVal = new StringBuilder(2000);
                // A missing key yields the supplied default, here an empty string, so a missing
                // key and an empty value both return "".
                int size = GetPrivateProfileString(section, key, String.Empty, retVal, retVal.Capacity, myFilePath);
                return retVal.ToString();
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }

        public String GetString(String section, String key, String DefValue)
        {
            try
            {
                var retVal = new StringBuilder(2000);
                int size = GetPrivateProfileString(section, key, DefValue, retVal, retVal.Capacity, myFilePath);
                return retVal.ToString();
            }
            catch (Exception)
            {
                return DefValue;
            }
        }

        public int GetInt(String section, String key, int DefaultValue)
        {
            try
            {
                String str = GetString(section, key);

                // Both an empty value and a missing key end up here, because GetString returns ""
                // for both.
                if (StringLib.IsNullOrWhiteSpace(str) == true)
                    return DefaultValue;

                // A value such as "abc" or "99999999999" makes Parse throw, and the catch returns
                // DefaultValue.
                return Int32.Parse(str);
            }
            catch (Exception)
            {
                return DefaultValue;
            }
        }

        public UInt32 GetUint(String section, String key, UInt32 DefaultValue)
        {
            try
            {
                String str = GetString(section, key);

                if (StringLib.IsNullOrWhiteSpace(str) == true)
                    return DefaultValue;

                // A negative value such as "-1" fails UInt32.Parse and falls back to DefaultValue.
                return UInt32.Parse(str);
            }
            catch (Exception)
            {
                return DefaultValue;
            }
        }

        public Boolean GetBoolInt(String section, String key, Boolean DefaultValue)
        {
            try
            {
                String str = GetString(section, key);

                if (StringLib.IsNullOrWhiteSpace(str) == true)
                    return DefaultValue;

                // Any integer other than 0 is true. For example "0" gives false, "5" and "-1" give
                // true, and "yes" gives DefaultValue because Parse fails.
                return Int32.Parse(str) != 0;
            }
            catch (Exception)
            {
                return DefaultValue;
            }
        }

        /// <summary>
        /// 「section」で指定されたセクション内に書かれた「キー」を探し、「文字列」を返す。<para/>
        /// 「キー」は「KeyPrefix」+ 連番((offset),(offset+1), (offset+2), ...) で始まり、連番の間に空きは無い。<para/>
        /// 最初に、見つからないキーが出てきた時点で検索を終了する。
        /// </summary>
        public String[] GetStringArrayExact(String section, String KeyPrefix, int offset = 0)
        {
            LinkedList<String> list = new LinkedList<string>();

            int index = offset;
            for (; ; index++)
            {
                String value = GetString(section, KeyPrefix + index);
                // A key whose value is empty stops the scan just like a missing key. For example,
                // with Item0=a, Item1=b and Item3=c, the prefix "Item" and offset 0 yield [a, b].
                if (String.IsNullOrEmpty(value) == true)
                    break;

                list.AddLast(value);
            }
            return list.ToArray();
        }

        public void WriteString(String section, String key, String value)
        {
            try
            {
                // Reading the current value first means an unchanged value is never rewritten. The
                // comparison uses StringLib.StrEquals with its flag set to true.
                String current = GetString(section, key, string.Empty);
                if (StringLib.StrEquals(current, value, true) == false)
                {
                    // Exceptions from the read or the write are swallowed, so a failed write goes
                    // unreported.
                    WritePrivateProfileString(section, key, value, myFilePath);
                }
            }
            catch
            {
            }
        }

        public Dictionary<String, String> GetKeyValuesInSection(String section)
        {
            var dict = new Dictionary<String, String>();
            // 2^16
            byte[] buffer = new byte[65536];
            // The byte[] overload receives the section as "key=value\0key2=value2\0\0". The result
            // is the count of bytes filled, excluding the final terminator, and it bounds the walk
            // below.
            uint result = GetPrivateProfileSection(section, buffer, 65536, myFilePath);

            for (int offset = 0; offset < result; )
            {
                int len;
                // This scans to the next null byte to find the length of the current entry.
                for (len = 0; buffer[offset + len] != 0; ++len)
                    ;

                // Entries are decoded with Encoding.Default, matching the byte-oriented section
                // buffer.
                String line = Encoding.Default.GetString(buffer, offset, len);
                // The split happens at the first '=' only, so "k=x=y" maps k to "x=y", and an
                // entry with no '=' maps to an empty value.
                int equalIndex = line.IndexOf('=');
                // A repeated key keeps its first value, as GetPrivateProfileString reads it.
                if (equalIndex == -1)
                    dict.TryAdd(line, "");
                else
                    dict.TryAdd(line.Substring(0, equalIndex), line.Substring(equalIndex + 1));

                // Adding one skips the null terminator. For "a=1\0b\0" the offsets visited are 0
                // and 4.
                offset += len + 1;
            }
            return dict;
        }
    }
}
