/*
 * Uploads a local file. It fetches OSS settings with get_OSSInfo and exits with 1 if that fails;
 * otherwise it sets allsize to the file's length, calls uploadFile and prints the bucket and
 * object. The exit code is 0 only when the upload succeeds.
 */
using System;
using System.IO;
using FlexAliyun.Utils;

namespace FlexAliyunExample
{
    /// <summary>
    /// 示例：FlexAliyunExample.exe 服务器地址 本地文件 [对象名]
    /// 取 OSS 信息后上传文件（超过 5M 时分片上传），打印结果。
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            string server = args[0];
            string localFile = args[1];
            // The object name defaults to the file name, e.g. C:\a\b.txt gives b.txt.
            string targetObject = args.Length > 2 ? args[2] : Path.GetFileName(localFile);
            DsAliyunSDK sdk = new DsAliyunSDK(server, server);
            string errMsg = "";
            if (sdk.get_OSSInfo(ref errMsg, 0) != 0)
            {
                Console.WriteLine("get_OSSInfo 失败: " + errMsg);
                return 1;
            }
            sdk.allsize = new FileInfo(localFile).Length;
            bool ok = sdk.uploadFile(localFile, targetObject, ref errMsg);
            Console.WriteLine(ok ? "上传成功: " + sdk.BucketName + "/" + targetObject : "上传失败: " + errMsg);
            return ok ? 0 : 1;
        }
    }
}
