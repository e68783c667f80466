using System;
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
            string decode = Encoding.Default.GetString(enBytes);
            return decode;
        }

        /// <summary>
        /// HMAC-SHA256 签名
        /// </summary>
        /// <param name="tocode">待签名数据</param>
        /// <param name="key">密钥</param>
        /// <returns>签名串</returns>
        public static string HMAC_SHA256(string tocode, string key)
        {
            HMACSHA256 mac = new HMACSHA256();
            mac.Key = Encoding.ASCII.GetBytes(key);

            byte[] sig = mac.ComputeHash(Encoding.ASCII.GetBytes(tocode));

            string encryped = System.Text.Encoding.Default.GetString(sig);


            return encryped;
        }

    }
}
