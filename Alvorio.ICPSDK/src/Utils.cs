/*
 * Holds the encoding helpers. BASE64Decode reverses URL-safe base64 back to UTF-8 text, and
 * HMAC_SHA256 produces the unpadded URL-safe signature that Request compares against.
 * BuildQueryString and BuildPostData build the two body forms HTTPBase.Request sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using fastJSON;

namespace Alvorio.ICPSDK
{
    public class Utils
    {

        /// <summary>
        /// Base64 解码
        /// </summary>
        /// <param name="encode">加码字符串</param>
        /// <returns></returns>
        public static string BASE64Decode(string encode)
        {
            // The swaps undo the URL-safe alphabet, and the loop restores the stripped padding. A
            // length of 6 gives 6 % 4 = 2, so two '=' are added to reach 8. A length with
            // remainder 1 is not valid base64 and makes FromBase64String throw FormatException.
            encode = encode.Replace('-', '+');
            encode = encode.Replace('_', '/');
            if (encode.Length % 4 > 0)
            {
                for (int i = 4 - encode.Length % 4; i-- > 0; )
                {
                    encode += '=';
                }
            }
            byte[] enBytes = Convert.FromBase64String(encode);
            string decode = Encoding.UTF8.GetString(enBytes);
            return decode;
        }

        /// <summary>
        /// HMAC-SHA256 签名
        /// </summary>
        /// <param name="tocode">待签名数据</param>
        /// <param name="key">密钥</param>
        /// <returns>签名串（URL 安全的 Base64，不带末尾的 =）</returns>
        public static string HMAC_SHA256(string tocode, string key)
        {
            HMACSHA256 mac = new HMACSHA256();
            // Both key and data are taken as ASCII bytes.
            mac.Key = Encoding.ASCII.GetBytes(key);

            byte[] sig = mac.ComputeHash(Encoding.ASCII.GetBytes(tocode));

            // A 32-byte hash encodes to 44 characters ending in one '='. Trimming it leaves 43.
            return Util.Base64URLSafe.Encode(sig).TrimEnd('=');
        }

        /// <summary>
        /// 生成查询字符串：按 WeiboParameterComparer 排序，值经 URL 编码，以 &amp; 连接
        /// </summary>
        internal static string BuildQueryString(params APIParameter[] parameters)
        {
            // The sort works on a copy, so the caller's array order is left unchanged. Names are
            // not encoded, and a null Value becomes an empty string through Convert.ToString.
            // [b=2, a="x y"] gives "a=x+y&b=2". Parameters with equal names may come out in either
            // order.
            List<APIParameter> pairs = new List<APIParameter>(parameters);
            pairs.Sort(new WeiboParameterComparer());
            List<string> items = new List<string>();
            foreach (APIParameter p in pairs)
            {
                items.Add(p.Name + "=" + HttpUtility.UrlEncode(Convert.ToString(p.Value)));
            }
            return string.Join("&", items.ToArray());
        }

        /// <summary>
        /// multipart/form-data 的分隔符
        /// </summary>
        internal static string GetBoundary()
        {
            // "----" followed by the current tick count in hexadecimal.
            return "----" + DateTime.Now.Ticks.ToString("x");
        }

        /// <summary>
        /// 生成 multipart/form-data 请求体：文本参数为表单字段，二进制参数为文件
        /// </summary>
        internal static byte[] BuildPostData(string boundary, params APIParameter[] parameters)
        {
            // Each part is a boundary line, a Content-Disposition header, a blank line, the data
            // and a CRLF, and the body ends with the closing "--boundary--" line. A binary part
            // uses its name as the filename, and its Value must be a byte[] or the cast throws.
            MemoryStream ms = new MemoryStream();
            foreach (APIParameter p in parameters)
            {
                string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + p.Name + "\"";
                head += p.IsBinaryData ? "; filename=\"" + p.Name + "\"\r\nContent-Type: application/octet-stream\r\n\r\n" : "\r\n\r\n";
                byte[] data = p.IsBinaryData ? (byte[])p.Value : Encoding.UTF8.GetBytes(Convert.ToString(p.Value));
                WriteBytes(ms, Encoding.UTF8.GetBytes(head));
                WriteBytes(ms, data);
                WriteBytes(ms, Encoding.UTF8.GetBytes("\r\n"));
            }
            WriteBytes(ms, Encoding.UTF8.GetBytes("--" + boundary + "--\r\n"));
            return ms.ToArray();
        }

        private static void WriteBytes(Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

    }
}
