/*
 * Runs the FlexAliyun upload SDK against the StandInServer fixture, whose URL serves as both the
 * signature URL and the bucket host. Most tests first fetch OSS info, then upload generated files
 * under fresh keys and compare each stored object with the local bytes. They also check multipart
 * uploads and their resumption from records in the temp folder, batch signing in three encodings,
 * local HMAC-SHA1 signing, and refusal of an upload made without an access key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using FlexAliyun.Utils;
using Xunit;

namespace Security.Tests
{
    public class FlexAliyunTests : IClassFixture<StandInServer>
    {
        const int MB = 1024 * 1024;
        readonly StandInServer server;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes its files into a folder
        /// of its own.
        /// </summary>
        readonly string folder = Paths.NewFolder();

        public FlexAliyunTests(StandInServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// get_OSSInfo must succeed before uploading: it fills the access key id and the bucket
        /// name that later calls use.
        /// </summary>
        DsAliyunSDK Ready(bool useSignatureTimeSpan = false)
        {
            var sdk = new DsAliyunSDK(server.Url, server.Url, useSignatureTimeSpan);
            string err = "";
            Assert.Equal(0, sdk.get_OSSInfo(ref err, 0));
            return sdk;
        }

        string NewFile(int size, byte fill = 0)
        {
            var bytes = new byte[size];
            // With fill 0 the bytes are random but seeded by size, so two files of one size match;
            // any other fill repeats that single byte.
            if (fill == 0)
                new Random(size).NextBytes(bytes);
            else
                bytes = Enumerable.Repeat(fill, size).ToArray();
            string file = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(file, bytes);
            return file;
        }

        static string NewKey()
        {
            return "up/" + Guid.NewGuid().ToString("N") + ".bin";
        }

        bool Upload(DsAliyunSDK sdk, string file, string key, string preSignature = "")
        {
            // The tests always set allsize to the file's length before an upload.
            sdk.allsize = new FileInfo(file).Length;
            string err = "";
            return sdk.uploadFile(file, key, ref err, preSignature);
        }

        [Fact]
        public void GetsTheAccessKeyAndTheChosenBucket()
        {
            var sdk = new DsAliyunSDK(server.Url, server.Url);
            string err = "";
            Assert.Equal(0, sdk.get_OSSInfo(ref err, 0));
            Assert.False(string.IsNullOrEmpty(sdk.OSSAccessKeyId));
            Assert.Equal("dsyun", sdk.BucketName);
            // Index 0 selects the "dsyun" bucket; index 1 is expected to fail with -1.
            Assert.Equal(-1, sdk.get_OSSInfo(ref err, 1));
        }

        [Fact]
        public void UploadsASmallFileInOnePut()
        {
            var sdk = Ready();
            string file = NewFile(1024), key = NewKey();
            Assert.True(Upload(sdk, file, key));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(server.Object(key)));
            string given = NewKey();
            // A non-empty preSignature must still store the same bytes.
            Assert.True(Upload(sdk, file, given, "pre-signature"));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(server.Object(given)));
            // 设置请求时出错（签名时间不是日期）：返回失败并给出原因，不再去取回应
            string err = "";
            Assert.False(sdk.uploadFile(file, NewKey(), ref err, "pre-signature", "not a date"));
            Assert.NotEqual("", err);
        }

        [Fact]
        public void UploadsALargeFileInParts()
        {
            var sdk = Ready();
            string file = NewFile(12 * MB), key = NewKey();
            Assert.True(Upload(sdk, file, key));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(server.Object(key)));
            // The SDK keeps a progress entry in DSuploading.xml in the temp folder while a
            // multipart upload runs; the entry for this key must be gone once it completes.
            Assert.DoesNotContain(key, File.ReadAllText(Path.Combine(Path.GetTempPath(), "DSuploading.xml")));
        }

        /// <summary>记录 file 到 key 的分片上传，第一块已“上传”过（用全是 7 的另一文件的内容），续传时不应再传</summary>
        void RecordFirstPart(DsAliyunSDK sdk, string file, string key)
        {
            string err = "", etag = "";
            string uploadId = sdk.get_uploadID(key, ref err);
            // Part 0 covers bytes 0 to 5 MB − 1 of a file of all 7s, so its ETag belongs to
            // content that the real file would never produce.
            Assert.True(sdk.uploadPart(NewFile(5 * MB, 7), key, uploadId, 0, 0, 5 * MB - 1, ref etag, ref err));
            // The record names the real file, its MD5, the upload ID just issued, partID 1 and an
            // xmlguid.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "DSuploading.xml"), "<DSyun><file targetObject=\"" + key + "\" localFile=\"" + file
                + "\" fileMD5=\"" + MD5Util.GetMD5(file, 1) + "\" uploadID=\"" + uploadId + "\" partID=\"1\" xmlguid=\"g\"/></DSyun>");
            // The part list is named after the upload ID and lists part 1 with its ETag in the XML
            // form of a CompleteMultipartUpload body.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), uploadId + ".xml"),
                "<CompleteMultipartUpload><Part><PartNumber>1</PartNumber><ETag>" + etag + "</ETag></Part></CompleteMultipartUpload>");
        }

        [Fact]
        public void ResumesALargeUploadFromItsRecord()
        {
            var sdk = Ready();
            string file = NewFile(12 * MB), key = NewKey(), err = "";
            sdk.allsize = 12 * MB;
            RecordFirstPart(sdk, file, key);
            Assert.True(sdk.uploadLargeFile(file, key, 5, ref err));
            byte[] expected = File.ReadAllBytes(file);
            // The first 5 MB must come back as 7s, proving that the recorded part was reused and
            // not sent again; the remaining 7 MB are the file's own bytes.
            for (int i = 0; i < 5 * MB; i++)
                expected[i] = 7;
            Assert.Equal(expected, File.ReadAllBytes(server.Object(key)));
            // 只剩合并时签名服务出错：上传失败但记录留着，再传时只需合并
            string single = NewFile(5 * MB), singleKey = NewKey();
            RecordFirstPart(sdk, single, singleKey);
            string signatureUrl = sdk.SignatureURL;
            // This path makes the signature service fail at the merge.
            sdk.SignatureURL = server.Url + "/missing";
            Assert.False(sdk.uploadLargeFile(single, singleKey, 5, ref err));
            sdk.SignatureURL = signatureUrl;
            // After the real URL is restored the retry succeeds, so the record survived the failed
            // merge.
            Assert.True(sdk.uploadLargeFile(single, singleKey, 5, ref err));
            // expected.Take(5 MB) is all 7s, the content of the recorded part.
            Assert.Equal(expected.Take(5 * MB), File.ReadAllBytes(server.Object(singleKey)));
        }

        [Fact]
        public void UploadsWithATimeSpanSignature()
        {
            // Ready(true) turns on useSignatureTimeSpan; the upload must still round-trip.
            var sdk = Ready(true);
            string file = NewFile(2048), key = NewKey();
            Assert.True(Upload(sdk, file, key));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(server.Object(key)));
        }

        [Fact]
        public void SignsABatchPlainGzippedOrBase64()
        {
            var sdk = Ready();
            // The JSON holds a non-ASCII file name, which each encoding must carry.
            string content = "{\"files\":[\"a/测试.doc\",\"b.pdf\"]}", plain = "", gzipped = "", base64 = "", err = "";
            Assert.Equal(0, sdk.get_assign(content, ref plain, ref err));
            Assert.Equal(0, sdk.get_assign(content, ref gzipped, ref err, true));
            Assert.Equal(0, sdk.get_assign(content, ref base64, ref err, false, true));
            Assert.NotEqual("", plain);
            // Gzipped and base64 requests must yield the same signature text as the plain one.
            Assert.Equal(plain, gzipped);
            Assert.Equal(plain, base64);
            // Empty content fails with 1.
            Assert.Equal(1, sdk.get_assign("", ref plain, ref err));
        }

        [Fact]
        public void SignsLocallyWithHmacSha1()
        {
            // The expected value is computed independently: HMAC-SHA1 over the UTF-8 text with the
            // UTF-8 key, as base64.
            string expected = Convert.ToBase64String(new HMACSHA1(Encoding.UTF8.GetBytes("key")).ComputeHash(Encoding.UTF8.GetBytes("PUT\n\n/dsyun/a")));
            Assert.Equal(expected, new DsAliyunSDK().get_assignlocal("key", "PUT\n\n/dsyun/a"));
        }

        [Fact]
        public void UploadWithoutOssInfoIsRefused()
        {
            // 未取 OSS 信息就没有 AccessKeyId，bucket 主机拒绝
            var sdk = new DsAliyunSDK(server.Url, server.Url) { BucketName = "dsyun" };
            Assert.False(Upload(sdk, NewFile(100), NewKey()));
        }
    }
}
