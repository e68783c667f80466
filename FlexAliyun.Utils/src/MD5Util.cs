/*
 * Hashes a whole file's contents with MD5 and returns the 16-byte digest as 32 lowercase hex
 * digits, with dashes removed; the file is opened read-only and closed after hashing.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace FlexAliyun.Utils
{
    public static class MD5Util
    {
        /// <summary>
        /// 文件内容的 MD5（十六进制小写）
        /// </summary>
        /// <param name="type">调用方固定传 1：按文件计算</param>
        public static string GetMD5(string fileName, int type)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
            }
        }
    }
}
