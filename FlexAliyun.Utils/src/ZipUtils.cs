/*
 * Gzips a string's UTF-8 bytes in memory.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace FlexAliyun.Utils
{
    public static class ZipUtils
    {
        /// <summary>
        /// 字符串的 UTF-8 字节经 gzip 压缩
        /// </summary>
        public static byte[] GZipCompressString(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            MemoryStream ms = new MemoryStream();
            using (GZipStream gzip = new GZipStream(ms, CompressionMode.Compress))
            {
                gzip.Write(bytes, 0, bytes.Length);
            }
            // The gzip trailer is written only when the stream is disposed, so the bytes are read
            // after the using block; ToArray still works on a closed MemoryStream.
            return ms.ToArray();
        }
    }
}
