/*
 * Converts text (as UTF-8) or bytes to base64, then swaps '+' for '-' and '/' for '_'. '=' padding
 * is kept, and null or empty input gives "". Bytes {0xFB, 0xFF} give "+/8=" and then "-_8=".
 */
using System;

using System.Text;

namespace Alvorio.ICPSDK.Util
{
    public static class Base64URLSafe
    {
        public static string Encode(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }

            byte[] bytes = UTF8Encoding.UTF8.GetBytes(text);
            string result = Convert.ToBase64String(bytes);
            result = result.Replace('+', '-').Replace('/', '_');
            return result;
        }

        public static string ToBase64URLSafe(string str)
        {
            return Encode(str);
        }

        public static string Encode(byte[] bs)
        {
            if (bs == null || bs.Length == 0)
            {
                return "";
            }
            string s = Convert.ToBase64String(bs);
            s = s.Replace('+', '-').Replace('/', '_');
            return s;
        }
    }
}
