/*
 * Static text helpers. One parses a query string into a NameValueCollection, and two convert angle
 * brackets for chat. EncodeChat escapes "<" and ">", and StripHTML removes tags and reverses those
 * two escapes.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace LansaLin
{
    public class Helper
    {
        /// <summary>
        /// An empty string returns null. Otherwise each '&amp;'-separated piece is split at its
        /// first '=' only, so "x=a=b" gives x → "a=b", and pieces without '=' are skipped. Add
        /// appends, so a repeated key keeps every value.
        /// </summary>
        public static NameValueCollection QueryStringToDic(string args)
        {
            if (args == string.Empty)
                return null;
            NameValueCollection dic = new NameValueCollection();
            string[] equals = args.Split('&');
            foreach (string equal in equals)
            {
                string[] split = equal.Split('=', 2);
                if (split.Length < 2)
                {
                    continue;
                }
                //왜인지는 모르겠는데, 파라미터 앞에 ? 또는 공백이 포함되어온다..
                string key = Uri.UnescapeDataString(split[0].Trim(new char[] { '?', ' ' }));
                // '+' becomes %20 before unescaping, so "1+2" becomes "1 2", while "%2B" still
                // decodes to a literal '+'.
                string value = Uri.UnescapeDataString(split[1].Trim().Replace("+", "%20"));
                dic.Add(key, value);
            }
            return dic;
        }

        public Helper()
        {
        }
        public static string EncodeChat(string inputString)
        {
            string result = inputString;
            result = result.Replace("<", "&lt;").Replace(">", "&gt;");
            return result;
        }
        /// <summary>
        /// The lazy pattern removes each tag separately, so text between two tags survives.
        /// Decoding &amp;lt; and &amp;gt; afterwards undoes EncodeChat.
        /// </summary>
        public static string StripHTML(string inputString)
        {
            string tagPattern = @"<.*?>";
            string result = Regex.Replace(inputString, tagPattern, string.Empty);
            result = result.Replace("&lt;", "<").Replace("&gt;", ">");
            return result;
        }
    }
}
