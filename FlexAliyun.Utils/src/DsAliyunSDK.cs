/*
 * Uploads local files to an Aliyun OSS bucket over HTTP, taking each request's signature from a
 * remote signing service instead of computing it with a secret key. Small files go up in one PUT
 * through uploadFile. Larger ones go to uploadLargeFile, which starts a multipart upload with
 * get_uploadID, sends 5 MB ranges with uploadPart and finishes with completeUpload, keeping
 * progress in XML files under the temp folder so an interrupted upload can resume. Each OSS
 * request is signed through a get_assign overload unless uploadFile is given a presigned value.
 * get_OSSInfo must have filled OSSAccessKeyId and BucketName before any upload, and the public
 * allsize and cursize counters drive the percentage printed to the console.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.Web;
using System.IO.Compression; // C# 如何实现 Gzip 压
using System.Threading;
using System.Xml; // For multi-upload aliyun using xml
using System.Security.Cryptography;
using FlexAliyun; // For Debug


namespace FlexAliyun.Utils
{
    public class DsAliyunSDK
    {
        #region Member Variable
        /// <summary>
        /// Endpoint for the batch get_assign overload; the constructor sets it to the batch path
        /// whatever UseSignatureTimeSpan is.
        /// </summary>
        public string BatchSignatureURL; // 批量签名获取的URL
        private bool _succGetInfo = false;
        /// <summary>
        /// Total bytes expected across all uploads and the divisor of every progress percentage, so
        /// it must be nonzero before an upload prints progress.
        /// </summary>
        public long allsize = 0; // 所有文件总的大小
        /// <summary>
        /// Running count of bytes sent. uploadFile adds a whole file once its body is written, and
        /// uploadPart adds a part only after OSS accepts it, so a failed part is not counted.
        /// </summary>
        public long cursize = 0; // 已上传的所有文件的大小
        public long sumfilesize = 0;
        public bool GetSignatureSpan;
        /// <summary>
        /// Date used by the time-span signing mode: get_assign formats this field as RFC 1123
        /// instead of reading a date from the response, so requests carry whatever value the caller
        /// stored here.
        /// </summary>
        public DateTime TimeSignature;
        /// <summary>
        /// Filled from the TimeLimit of a successful time-span signature response, or 0 when that
        /// text is not a whole number.
        /// </summary>
        public long SignatureLastTime;
        /// <summary>
        /// Chooses the signing protocol: false reads signature and date from response headers, and
        /// true parses a serialized SignatureInfo body. It also decides which path SignatureURL
        /// gets in the constructor.
        /// </summary>
        public bool UseSignatureTimeSpan;
        #endregion

        #region Static Methods And Var

        #endregion

        #region Propertys
        /// <summary>
        /// Endpoint that both single-signature get_assign overloads post to.
        /// </summary>
        public string SignatureURL
        {
            get { return _SignatureURL; }
            set { _SignatureURL = value; }
        }

        public string OssInfoURL
        {
            get { return _OssInfoURL; }
            set { _OssInfoURL = value; }
        }

        /// <summary>
        /// Access key ID placed in every Authorization header; get_OSSInfo fills it from the ID
        /// response header.
        /// </summary>
        public string OSSAccessKeyId
        {
            get { return _OSSAccessKeyId; }
            set { _OSSAccessKeyId = value; }
        }

        public string Host
        {
            get { return _host; }
            set { _host = value; }
        }

        /// <summary>
        /// First label of every upload URL and the bucket inside every signed resource string.
        /// </summary>
        public string BucketName
        {
            get { return _bucketName; }
            set { _bucketName = value; }
        }

        public bool SuccGetInfo
        {
            get { return _succGetInfo; }
            set { _succGetInfo = value; }
        }

        /// <summary>
        /// Sent as the Cookie header to the info and signing endpoints; the constructor starts it
        /// as an empty string.
        /// </summary>
        public string CookieInfo { get; set; }
        #endregion
        /// <summary>
        /// Content type sent on uploads and also written into the signed head strings; the two must
        /// match for the signature to hold.
        /// </summary>
        private string contentType = "application/octet-stream";
        private string _SignatureURL = ""; // 签名获取的URL
        private string _OssInfoURL = ""; // 获取阿里云信息的URL
        private string _OSSAccessKeyId = ""; // 阿里云的账号
        private string _host = ""; // 域名
        private string _bucketName = ""; // 阿里云的Bucket

        /// <summary>
        /// Normalizes host to a bare domain and derives the service URLs from ossActionBaseURI.
        /// Empty arguments skip these steps, leaving the properties as empty strings and
        /// BatchSignatureURL null.
        /// </summary>
        public DsAliyunSDK(string host = "", string ossActionBaseURI = "", bool useSignatureTimeSpan = false)
        {
            UseSignatureTimeSpan = useSignatureTimeSpan;
            this.CookieInfo = string.Empty;
            if (host != "")
            {
                this.Host = host;
                this.Host = this.Host.StartsWith("http://") ? this.Host.Substring("http://".Length) : this.Host;
                this.Host = this.Host.EndsWith("/") ? this.Host.Substring(0, this.Host.Length - 1) : this.Host;
            }
            if (ossActionBaseURI != "")
            {
                string prefix = (ossActionBaseURI.StartsWith("http://") ? ossActionBaseURI : "http://" + ossActionBaseURI) + (ossActionBaseURI.EndsWith("/") ? "" : "/");
                // 批量签名获取
                if (!UseSignatureTimeSpan)
                {
                    // Header-based signing uses the single-signature path; time-span mode uses the
                    // batch path, whose body get_assign parses as SignatureInfo.
                    this.SignatureURL = prefix + "evredor_yy/ypt/uploadres/getSignature";
                }
                else
                {
                    this.SignatureURL = prefix + "evredor_yy/ypt/uploadres/batchGetSignature";
                }
                BatchSignatureURL = prefix + "evredor_yy/ypt/uploadres/batchGetSignature";
                this.OssInfoURL = prefix + "evredor_yy/ypt/uploadres/getOssInfo";
            }
        }

        //一次上传
        public bool uploadFile(string localFile, string targetObject, ref string errMsg, string preSignature = "", string sigTime = "")
        {
            // The file is opened before anything else, so a missing file throws out of this
            // method; every later return path closes fs.
            FileStream fs = new FileStream(localFile, FileMode.Open, FileAccess.Read);
            // Files over 5242880 bytes (5 MB) go to the multipart path, while exactly 5 MB or less
            // is sent in one PUT. fs is closed first because uploadLargeFile reads the file by
            // path.
            if (fs.Length > 5242880)
            {
                fs.Close();
                if (uploadLargeFile(localFile, targetObject, 5, ref errMsg))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // head and foot are the parts of the OSS string to sign before and after the Date
            // line: the verb, an empty Content-MD5 and the content type, then the resource
            // /bucket/object.
            string head = string.Format("PUT\n{0}\n{1}\n", "", contentType);
            string foot = string.Format("\n/{0}/{1}", _bucketName, targetObject);
            string timeSignature = "";
            string signature = string.Empty;
            // 如果没有预先生成已知的签名，直接生成。
            if (string.IsNullOrEmpty(preSignature))
            {
                // get_assign fills signature and timeSignature and returns 0 on success; any other
                // value means errMsg already holds the reason.
                int getAssignReturn = get_assign(head, foot, ref signature, ref timeSignature, ref errMsg);
                if (getAssignReturn != 0)
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                    InfoLog.Write("获取签名失败: " + errMsg);
                    return false;
                }
            }
            else
            {
                // A presigned value skips the signing service. Without sigTime the Date defaults
                // to the current UTC time in RFC 1123 form, so the presigned value must have been
                // made over that same date string.
                signature = preSignature;
                if (!string.IsNullOrEmpty(sigTime))
                {
                    timeSignature = sigTime;
                }
                else
                {
                    timeSignature = string.Format("{0:R}", DateTime.UtcNow);
                }
            }

            // http://bucketname.oss-cn-hangzhou.aliyuncs.com/folder/file
            string url = string.Format("http://{0}.{1}/{2}", _bucketName, _host, targetObject);
            // Raises the process-wide connection limit for ServicePoints created afterwards; every
            // request method in this class sets it before building its request.
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;
            GC.Collect();
            System.Net.HttpWebRequest web = (HttpWebRequest)HttpWebRequest.Create(url);
            InfoLog.Write("当前正在上传的url: " + url);
            Stream readStream = null;
            int bufferSize = 0;
            byte[] readBytes;
            long readCount;
            long totalRead;
            try
            {
                // 和阿里云确认，这里不需要编码
                web.ContentLength = fs.Length;
                web.KeepAlive = false;
                // The Date header comes from the signing step, not the clock, because OSS checks
                // the signature against this exact header value.
                web.Date = DateTime.Parse(timeSignature);
                web.Method = "PUT";
                web.ContentType = contentType;
                // OSS header authorization format: "OSS <AccessKeyId>:<signature>".
                web.Headers.Add("Authorization:OSS " + OSSAccessKeyId + ":" + signature);
                readStream = web.GetRequestStream();
                // Streams the file in 1 MB chunks; the do-while ends after a read returns 0, whose
                // zero-length write sends nothing.
                bufferSize = 1048576; // Byte = 1M,1024KB
                readBytes = new byte[bufferSize];
                totalRead = 0;
                do
                {
                    readCount = fs.Read(readBytes, 0, bufferSize);
                    readStream.Write(readBytes, 0, (int)readCount);
                    totalRead += readCount;
                }
                while (readCount != 0);
                this.cursize += totalRead;
                // Percent done, right-aligned to 3 characters: cursize 3145728 of allsize 12582912
                // prints " 25". A zero allsize throws here, and the catch below turns that into a
                // failed upload.
                Console.WriteLine(String.Format("{0,3}", (this.cursize * 100) / this.allsize));
            }
            catch (Exception ex)
            {
                InfoLog.Write("上传文件到阿里云出错: " + ex.Message);
                errMsg = ex.Message;
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
                if (readStream != null)
                {
                    readStream.Close();
                }
            }
            string result = "";
            System.Net.HttpWebResponse res = null;
            try
            {
                // GetResponse throws WebException for error status codes, so reaching the next
                // line means OSS accepted the PUT.
                res = web.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                string MyError = "小文件 web.GetResponse失败";
                string info = MyError;
                InfoLog.Write(info);
                InfoLog.Write("获取Etag异常: " + ex.Message + "_info: " + info);
                return false;
            }

            // Success also requires a non-empty ETag header value.
            result = res.Headers.Get("ETag");
            res.Close();

            if (result == "")
            {
                return false;
            }
            return true;
        }

        //阿里云分片上传
        public bool uploadLargeFile(string localFile, string targetObject, int size, ref string errMsg)
        {
            // Resumable multipart upload. DSuploading.xml in the temp folder holds one file
            // element per targetObject with its uploadID, the file MD5 and partID, the index of
            // the next part to send. A separate <uploadID>.xml collects the PartNumber/ETag list
            // that completeUpload posts at the end. The part size is fixed below at 5 MB.
            try
            {
                FileInfo fileInfo = new FileInfo(localFile);
                long length = fileInfo.Length;
                string localErr = "";

                XmlDocument xmluploads = new XmlDocument();
                Guid id = System.Guid.NewGuid();
                string xmlguid = id.ToString();
                XmlDocument xmluploading;
                XmlNode rootuploading;
                string uploadID;
                string partIDsaved;
                XmlNode rootuploads;
                // Loads the resume index, or creates and saves one with an empty DSyun root the
                // first time.
                if (File.Exists(Path.GetTempPath() + "\\DSuploading.xml"))
                {
                    xmluploading = new XmlDocument();
                    xmluploading.Load(Path.GetTempPath() + "\\DSuploading.xml");
                    rootuploading = xmluploading.SelectSingleNode("DSyun");
                }
                else
                {
                    xmluploading = new XmlDocument();
                    XmlDeclaration xmldecl = xmluploading.CreateXmlDeclaration("1.0", "utf-8", "");
                    xmluploading.AppendChild(xmldecl);  
                    rootuploading = xmluploading.CreateElement("DSyun");
                    xmluploading.AppendChild(rootuploading);
                    xmluploading.Save(Path.GetTempPath() + "\\DSuploading.xml");
                }
                // XPath lookup by targetObject across the whole index; the first matching record
                // wins.
                XmlNode targetNode = rootuploading.SelectSingleNode("//file[@targetObject=\"" + targetObject + "\"]");
                // No record yet: start a fresh multipart upload at part 0 with an empty
                // CompleteMultipartUpload list.
                if (targetNode == null)
                {
                    uploadID = get_uploadID(targetObject, ref localErr);
                    partIDsaved = "0";
                    XmlElement fileRecord = xmluploading.CreateElement("file");
                    fileRecord.SetAttribute("targetObject", targetObject);
                    fileRecord.SetAttribute("localFile", localFile);
                    // The MD5 of the local file is stored so a later run can tell whether it is
                    // resuming the same content.
                    fileRecord.SetAttribute("fileMD5", MD5Util.GetMD5(localFile, 1));
                    fileRecord.SetAttribute("uploadID", uploadID);
                    fileRecord.SetAttribute("partID", "0");
                    fileRecord.SetAttribute("xmlguid", xmlguid);
                    rootuploading.AppendChild(fileRecord);
                    // Re-selects the new record by its GUID so its partID can be advanced after
                    // each part; the index file is written to disk only once a part completes.
                    targetNode = rootuploading.SelectSingleNode("//file[@xmlguid=\"" + xmlguid + "\"]");
                    xmluploads.LoadXml("<CompleteMultipartUpload/>");
                    rootuploads = xmluploads.SelectSingleNode("CompleteMultipartUpload");
                    xmluploads.Save(Path.GetTempPath() + "\\" + uploadID + ".xml"); 
                }
                else
                {
                    string localMD5saved = targetNode.Attributes["fileMD5"].Value;
                    // Same content resumes from the saved upload ID and part index and reloads the
                    // ETags already collected; different content drops the old record and starts a
                    // new upload.
                    if (MD5Util.GetMD5(localFile, 1) == localMD5saved)
                    {
                        uploadID = targetNode.Attributes["uploadID"].Value;
                        partIDsaved = targetNode.Attributes["partID"].Value;
                        xmluploads.Load(Path.GetTempPath() + "\\" + uploadID + ".xml");
                        rootuploads = xmluploads.SelectSingleNode("CompleteMultipartUpload");
                    }
                    else
                    {
                        rootuploading.RemoveChild(targetNode);
                        uploadID = get_uploadID(targetObject, ref localErr);
                        partIDsaved = "0";
                        XmlElement fileRecord = xmluploading.CreateElement("file");
                        fileRecord.SetAttribute("targetObject", targetObject);
                        fileRecord.SetAttribute("localFile", localFile);
                        fileRecord.SetAttribute("fileMD5", MD5Util.GetMD5(localFile, 1));
                        fileRecord.SetAttribute("uploadID", uploadID);
                        fileRecord.SetAttribute("partID", "0");
                        fileRecord.SetAttribute("xmlguid", xmlguid);
                        rootuploading.AppendChild(fileRecord);
                        targetNode = rootuploading.SelectSingleNode("//file[@xmlguid=\"" + xmlguid + "\"]");
                        xmluploads.LoadXml("<CompleteMultipartUpload/>");
                        rootuploads = xmluploads.SelectSingleNode("CompleteMultipartUpload");
                        xmluploads.Save(Path.GetTempPath() + "\\" + uploadID + ".xml");
                    }
                }

                // An empty ID means get_uploadID failed, and its error text is passed out.
                if (uploadID == "")
                {
                    errMsg = localErr;
                    return false;
                }
                long partSize = 5 * 1024 * 1024;
                // Example: a 12582912-byte file gives 12582912 / 5242880 = 2.4, rounded up to 3
                // parts covering bytes 0–5242879, 5242880–10485759 and 10485760–12582911.
                int partCount = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(length) / partSize));
                string ETag = "";
                InfoLog.Write(DateTime.Now.ToString() + " uploadId = \"" + uploadID + "\" fileSize = \"" + length.ToString() + "\"", false);
                InfoLog.Write(DateTime.Now.ToString() + " 文件被分解为 " + partCount.ToString() + " 块，每块5M。", false);
                // Each part gets up to three attempts in a row; a success resets the budget for
                // the next part.
                int RetryCount = 3;
                // Starts at the saved part index, so parts finished in an earlier run are not sent
                // again.
                for (int i = Convert.ToInt32(partIDsaved); i < partCount; i++)
                {
                    long startPos = i * partSize;
                    long endPos = (i + 1) * partSize - 1;
                    // The last part is clipped to the final byte of the file.
                    if (endPos > length - 1)
                    {
                        endPos = length - 1;
                    }
                    localErr = "";
                    ETag = "";
                    InfoLog.Write("开始传输第" + (i + 1).ToString() + "块", false);
                    bool uploadReturn = uploadPart(localFile, targetObject, uploadID, i, startPos, endPos, ref ETag, ref localErr);
                    if (!uploadReturn)
                    {
                        // i-- cancels the loop's i++, so continue retries the same part. After the
                        // third failure the method returns with the resume files left in place, so
                        // a later call continues from this part.
                        i--; RetryCount--;
                        if (RetryCount == 0)
                        {
                            errMsg = localErr;
                            return false;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        RetryCount = 3;
                    }
                    InfoLog.Write("第" + (i + 1).ToString() + "块传输完成！", false);
                    // Records the part as a 1-based PartNumber plus its ETag, then saves both
                    // files after every part, so a crash loses at most the part in flight.
                    XmlNode partinfo = xmluploads.CreateElement("Part");
                    XmlNode partNumber = xmluploads.CreateElement("PartNumber");
                    partNumber.InnerText = (i + 1).ToString();
                    XmlNode etag = xmluploads.CreateElement("ETag");
                    etag.InnerText = ETag;
                    partinfo.AppendChild(partNumber);
                    partinfo.AppendChild(etag);
                    rootuploads.AppendChild(partinfo);
                    xmluploads.Save(Path.GetTempPath() + "\\" + uploadID + ".xml");
                    // partID now names the next part to send, e.g. "3" after part index 2
                    // finishes.
                    targetNode.Attributes["partID"].Value = (i + 1).ToString();
                    xmluploading.Save(Path.GetTempPath() + "\\DSuploading.xml");
                }
                // Serializes the collected part list into an indented UTF-8 string for the
                // completion body; the stream is rewound before it is read back.
                MemoryStream fsTmp = new MemoryStream();
                XmlTextWriter xtw = new XmlTextWriter(fsTmp, Encoding.UTF8);
                xtw.Formatting = Formatting.Indented;
                xmluploads.Save(xtw);
                StreamReader sr = new StreamReader(fsTmp, System.Text.Encoding.UTF8);
                fsTmp.Position = 0;
                string strTmp = sr.ReadToEnd();
                sr.Close();
                fsTmp.Close();
                localErr = "";
                // completeUpload reports failure through localErr, so only that value decides the
                // outcome here.
                completeUpload(targetObject, uploadID, length, strTmp, ref localErr);
                if (localErr != "")
                {
                    errMsg = localErr;
                    return false;
                }
                // The part list and the index record are removed only after a successful
                // completion.
                System.IO.File.Delete(Path.GetTempPath() + "\\" + uploadID + ".xml");
                targetNode.ParentNode.RemoveChild(targetNode);
                xmluploading.Save(Path.GetTempPath() + "\\DSuploading.xml");
                return true;
            }
            catch (Exception ex)
            {
                InfoLog.Write("uploadLargeFile:" + ex.Message);
                return false;
            }
        }

        //获取uploadID
        public string get_uploadID(string targetObject, ref string errMsg)
        {
            // Initiates a multipart upload with a signed POST to ?uploads and returns the UploadId
            // from the XML reply, or an empty string on any failure, with errMsg describing it.
            string retUploadID = "";
            string uri = string.Format("http://{0}.{1}/{2}?uploads", _bucketName, _host, targetObject);
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;
            GC.Collect();
            System.Net.HttpWebRequest web = (HttpWebRequest)HttpWebRequest.Create(uri);
            web.KeepAlive = false;
            web.Method = "POST";
            web.ContentType = contentType;
            string head = "POST\n\napplication/octet-stream\n";
            // The ?uploads subresource must be part of the signed resource as well as the URL.
            string foot = string.Format("\n/{0}/{1}?uploads", _bucketName, targetObject);
            string timeSignature = "";
            string signature = string.Empty;
            int getAssignReturn = get_assign(head, foot, ref signature, ref timeSignature, ref errMsg);
            if (getAssignReturn != 0)
            {
                return string.Empty;
            }
            web.Date = DateTime.Parse(timeSignature);
            web.Headers.Add("Authorization:OSS " + OSSAccessKeyId + ":" + signature);
            System.Net.HttpWebResponse res = null;
            try
            {
                res = web.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                // When OSS sent an error body, its XML text becomes errMsg; with no response at
                // all, such as on a connection failure, the exception message is used.
                WebResponse errResp = ex.Response;
                if (errResp == null)
                {
                    errMsg = ex.Message;
                    return "";
                }
                Stream errStream = errResp.GetResponseStream();
                String strError = get_httpResult(errStream);
                errMsg = strError;
                InfoLog.Write("get_uploadID:" + strError);
                return "";
            }

            Stream receiveStream = res.GetResponseStream();

            string ret = get_httpResult(receiveStream);
            res.Close();

            retUploadID = getTextFromXml(ret, "//InitiateMultipartUploadResult/UploadId");
            return retUploadID;
        }



        //分段上传 - 单段 - 阿里云代码
        public bool uploadPart(string localFile, string targetObject, string uploadID, int partNum, long startPos, long endPos, ref string ETag, ref string errMsg)
        {
            // Uploads bytes startPos..endPos (inclusive) of the file as part partNum + 1, since
            // OSS part numbers start at 1 while partNum is 0-based. Returns true only when OSS
            // answers with a non-empty ETag, which is handed back for the completion list.
            errMsg = "";
            // The range text goes into the signed string as a canonical x-oss header ahead of the
            // resource, and the same text is added as a request header, so the two must stay
            // identical.
            string copy = string.Format("x-oss-copy-source-range:bytes={0}-{1}", startPos, endPos);
            string head = string.Format("PUT\n{0}\n{1}\n", "", contentType);
            string foot = string.Format("\n{0}\n/{1}/{2}?partNumber={3}&uploadId={4}", copy, _bucketName, targetObject, partNum + 1, uploadID);
            string timeSignature = "";
            string signature = string.Empty;
            int getAssignReturn = get_assign(head, foot, ref signature, ref timeSignature, ref errMsg);
            if (getAssignReturn != 0)
            {
                return false;
            }
            string uri = string.Format("http://{0}.{1}/{2}?partNumber={3}&uploadId={4}", _bucketName, _host, targetObject, partNum + 1, uploadID);
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;
            GC.Collect();
            System.Net.HttpWebRequest web = (HttpWebRequest)HttpWebRequest.Create(uri);
            web.KeepAlive = false;
            web.Method = "PUT";
            web.ContentType = contentType;
            web.Date = DateTime.Parse(timeSignature);
            web.Headers.Add(copy);
            web.Headers.Add("Authorization:OSS " + OSSAccessKeyId + ":" + signature);
            
            // The request stream is opened before the file, and the body is written as the file is
            // read.
            Stream readStream = web.GetRequestStream();
            FileStream fs = new FileStream(localFile, FileMode.Open, FileAccess.Read);
            int bufferSize = 1048576; //Byte = 1M,1024KB
            byte[] readBytes = new byte[bufferSize];
            fs.Position = startPos;
            long readCount = 0;
            long total = 0;
            // Reads 1 MB at a time from startPos and stops once the file position passes endPos.
            // With 5 MB parts the fifth read ends exactly at endPos + 1, so the full chunk is
            // written; a last part ends at end of file, where Read returns only the remaining
            // bytes.
            while (true)
            {
                readCount = fs.Read(readBytes, 0, bufferSize);
                if (fs.Position > endPos)
                {
                    if (fs.Position > endPos + 1)
                    {
                        readCount = endPos - (fs.Position - bufferSize);
                    }
                    readStream.Write(readBytes, 0, (int)readCount);
                    total += readCount;
                    break;
                }

                readStream.Write(readBytes, 0, (int)readCount);
                total += readCount;
                // Intermediate progress includes the bytes of this part written so far; a zero
                // allsize throws here and the exception leaves this method.
                Console.WriteLine(String.Format("{0,3}", ((this.cursize + total) * 100) / this.allsize));
            }
            fs.Close();
            readStream.Close();

            HttpWebResponse res = null;
            try
            {
                res = web.GetResponse() as HttpWebResponse;
                // cursize grows only once OSS has accepted the part, so retried parts are not
                // counted twice.
                this.cursize += total;
                Console.WriteLine(String.Format("{0,3}", (this.cursize * 100) / this.allsize));
                InfoLog.Write("上传文件总进度---已上传:" + this.cursize + " 总大小:" + this.allsize);
            }
            catch (WebException)
            {
                // Any error status or network failure ends here with a fixed message, and the
                // caller may retry the part.
                string strError = "web.GetResponse失败";
                InfoLog.Write("uploadPart:" + strError);
                errMsg = strError;
                return false;
            }
            ETag = res.Headers.Get("ETag");
            res.Close();
            if (ETag == "") { return false; }
            return true;
        }

        //分段上传 - 分段合并
        public string completeUpload(string targetObject, string uploadID, long fSize, string uploadXml, ref string errMsg)
        {
            // Completes the multipart upload by POSTing the PartNumber/ETag XML with the uploadId
            // query. Returns the first ETag under a CopyPartResult element, an empty string when
            // there is none or signing fails, and null on an HTTP failure, which also sets errMsg.
            string head = string.Format("POST\n{0}\n{1}\n", "", contentType);
            string foot = string.Format("\n/{0}/{1}?uploadId={2}", _bucketName, targetObject, uploadID);
            string timeSignature = "";
            string signature = string.Empty;
            int getAssignReturn = get_assign(head, foot, ref signature, ref timeSignature, ref errMsg);
            if (getAssignReturn != 0)
            {
                return string.Empty;
            }
            string uri = string.Format("http://{0}.{1}/{2}?&uploadId={3}", _bucketName, _host, targetObject, uploadID); ;
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;
            GC.Collect();

            System.Net.HttpWebRequest web = (HttpWebRequest)HttpWebRequest.Create(uri);
            web.Timeout = 30000;
            web.UserAgent = "User-Agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
            web.Accept = "*/*";
            web.KeepAlive = false;
            web.Date = DateTime.Parse(timeSignature);
            web.Method = "POST";
            web.ContentType = contentType;
            web.Headers.Add("Authorization:OSS " + OSSAccessKeyId + ":" + signature);
            // A null Proxy makes this request skip proxy detection.
            web.Proxy = null;
            ServicePointManager.DefaultConnectionLimit = 50;
            // The body text is encoded with Encoding.Default and ContentLength is set from that
            // byte count, so the two stay consistent.
            byte[] postData = Encoding.Default.GetBytes(uploadXml);
            web.ContentLength = postData.Length;
            System.IO.Stream stream = web.GetRequestStream();
            stream.Write(postData, 0, postData.Length);
            stream.Close();
            System.Net.HttpWebResponse res = null;
            try
            {
                res = web.GetResponse() as HttpWebResponse;
            }
            catch (WebException ex)
            {
                WebResponse errResp = ex.Response;
                if (errResp == null)
                {
                    errMsg = ex.Message;
                    return null;
                }
                Stream errStream = errResp.GetResponseStream();
                String strError = get_httpResult(errStream);
                errMsg = strError;
                return null;
            }
            Stream receiveStream = res.GetResponseStream();
            string ret = get_httpResult(receiveStream);
            res.Close();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(ret);
            XmlNodeList CopyParts = doc.SelectNodes("//CopyPartResult");
            string ET = "";
            if (CopyParts.Count > 0)
            {
                XmlNode CopyInfo = CopyParts[0];
                XmlNode ETag = CopyInfo.SelectSingleNode("ETag");
                ET = ETag.InnerText;
            }
            else
            {
                return "";
            }
            return ET;
        }
        
        //获得xml文件指定element的值
        private string getTextFromXml(string xmlStr, string nodePath)
        {
            // Returns the InnerText of the first node matching the XPath nodePath, or an empty
            // string when nothing matches; malformed XML throws from LoadXml.
            String ret = "";
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlStr);
            XmlNodeList childs = doc.SelectNodes(nodePath);

            if (childs.Count > 0)
            {
                XmlNode node = childs[0];
                 ret = node.InnerText;
            }
            else
            {
                return "";
            }  
            return ret;
        }
        
        //获得请求返回结果
        private string get_httpResult(Stream receiveStream)
        {
            // Reads the whole stream as UTF-8 text in 256-character chunks; closing the reader
            // also closes the stream passed in.
            Encoding encode = System.Text.Encoding.GetEncoding("utf-8");
            StreamReader readStream = new StreamReader(receiveStream, encode);
            Char[] read = new Char[256];
            int count = readStream.Read(read, 0, 256);
            string ret = "";
            while (count > 0)
            {
                ret += new String(read, 0, count);
                count = readStream.Read(read, 0, 256);
            }
            readStream.Close();
            return ret;
        }

        public int get_OSSInfo(ref string errMsg, int nType)
        {
            // Fetches account info with the cookie: the ID response header becomes OSSAccessKeyId,
            // and the comma-separated bucket header is indexed by nType to pick BucketName.
            // Returns 0 on success and -1 when the request fails, the bucket header is missing or
            // empty, or nType is out of range; only exception messages are appended to errMsg.
            int ret = 0;
            System.Net.HttpWebRequest web = null;
            System.Net.HttpWebResponse res = null;
            Stream receiveStream = null;
            string operwebret = string.Empty;
            string bucketName = string.Empty;
            string[] aryBucket = null;
            try
            {
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                GC.Collect();
                web = (HttpWebRequest)HttpWebRequest.Create(this.OssInfoURL);
                web.KeepAlive = false;
                web.Method = "GET";
                web.Proxy = null;
                web.Headers.Add("Cookie", this.CookieInfo);
                res = web.GetResponse() as HttpWebResponse;
                receiveStream = res.GetResponseStream();
                // The body is read and discarded; only the headers carry the result.
                get_httpResult(receiveStream);
                OSSAccessKeyId = res.Headers["ID"];
                bucketName = res.Headers["bucket"];
                if (!string.IsNullOrEmpty(bucketName))
                {
                    // Example: header "a,b" with nType 1 selects "b", while nType 2 or -1 returns
                    // -1 and leaves BucketName unchanged. OSSAccessKeyId is set before this check
                    // either way.
                    aryBucket = bucketName.Split(new char[] { ',' });
                    if (nType < 0 || nType > aryBucket.Length - 1)
                    {
                        ret = -1;
                    }
                    else
                    {
                        BucketName = aryBucket[nType];
                    }
                }
                else
                {
                    ret = -1;
                }
            }
            catch (System.Exception ex)
            {
                errMsg = errMsg + ex.Message;
                ret = -1;
            }
            finally
            {
                if (res != null)
                {
                    res.Close();
                }
            }
            return ret;
        }

        // 在上传之前，获取签名
        // 签名产生之后，使用该签名，不能使用DateTime.Now(),来定位文件时间。
        // 请求方式为HTTP PUT
        //        PUT /objectname HTTP/1.1
        //        Content-Md5: eB5eJF1ptWaXm4bijSPyxw==
        //        Content-Type:application/octet-stream
        //        Content-Length: 1024
        //        Date:Thu, 17 Dec 2009 04:37:48 GMT
        //
        //以下根据该要求来获得签名
        private string get_assign(string policy_head, string policy_foot, ref string signatureTime, bool isUtf8 = false)
        {
            // Signing call without cookie or error reporting: posts policy_pre and the URL-encoded
            // policy_next, sets signatureTime from the DateTime header and returns the Signature
            // header. Any exception is swallowed, so an empty string is the only sign of failure.
            System.Net.HttpWebRequest web = null;
            System.Net.HttpWebResponse res = null;
            Stream sendStream = null;
            Stream receiveStream = null;
            string operwebret = string.Empty;
            // Only the foot is URL-encoded; it holds the resource with ?, & and =, which would
            // otherwise split the form fields.
            string policyre = "policy_pre=" + policy_head + "&policy_next=" + HttpUtility.UrlEncode(policy_foot);
            try
            {
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                GC.Collect();
                web = (HttpWebRequest)HttpWebRequest.Create(this.SignatureURL);
                web.KeepAlive = false;
                web.Method = "POST";
                web.ContentType = "application/x-www-form-urlencoded";
                sendStream = web.GetRequestStream();
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(policyre);
                sendStream.Write(bytes, 0, bytes.Length);
                res = web.GetResponse() as HttpWebResponse;
                receiveStream = res.GetResponseStream();
                get_httpResult(receiveStream);
                operwebret = res.Headers["Signature"];
                signatureTime = res.Headers["DateTime"];
            }
            catch (WebException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                if (sendStream != null)
                {
                    sendStream.Close();
                }
                if (res != null)
                {
                    res.Close();
                }
            }
            return operwebret;
        }

        /// <summary>
        /// Signing call used by every upload step. Returns 0 on success and 5 on any failure with
        /// errMsg set; signature starts empty, so a failed call never leaves an old value behind.
        /// </summary>
        private int get_assign(string policy_head, string policy_foot, ref string signature, ref string signatureTime, ref string errMsg, bool isUtf8 = false)
        {
            System.Net.HttpWebRequest web = null;
            System.Net.HttpWebResponse res = null;
            Stream sendStream = null;
            Stream receiveStream = null;
            GZipStream gzipStream = null;
            StreamReader streamReader = null;
            string policyre = "policy_pre=" + policy_head + "&policy_next=" + HttpUtility.UrlEncode(policy_foot);
            string operwebret = string.Empty;
            signature = string.Empty;
            int ret = 0;
            string retsignstr = "";
            try
            {
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                GC.Collect();
                web = (HttpWebRequest)HttpWebRequest.Create(this.SignatureURL);
                web.KeepAlive = false;
                web.Method = "POST";
                web.ContentType = "application/x-www-form-urlencoded";
                web.Headers.Add("Cookie", this.CookieInfo);
                sendStream = web.GetRequestStream();
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(policyre);
                sendStream.Write(bytes, 0, bytes.Length);
                res = web.GetResponse() as HttpWebResponse;
                // Header mode: the body is read only to drain it, and the signature and the date
                // the request must carry come from the Signature and DateTime headers.
                if (UseSignatureTimeSpan == false)
                {
                    receiveStream = res.GetResponseStream();
                    retsignstr = get_httpResult(receiveStream);
                    signature = res.Headers["Signature"];
                    signatureTime = res.Headers["DateTime"];
                }
                else
                {
                    // Time-span mode: the body, gunzipped when Content-Encoding says gzip, is
                    // deserialized into SignatureInfo, whose SignatureContent becomes the
                    // signature and whose TimeLimit goes to SignatureLastTime.
                    receiveStream = res.GetResponseStream();
                    if (res.ContentEncoding.ToLower().Contains("gzip"))
                    {
                        gzipStream = new GZipStream(receiveStream, CompressionMode.Decompress);
                        streamReader = new StreamReader(gzipStream, System.Text.Encoding.GetEncoding("utf-8"));
                    }
                    else
                    {
                        streamReader = new StreamReader(receiveStream, System.Text.Encoding.GetEncoding("utf-8"));
                    }
                    operwebret = streamReader.ReadToEnd();
                    InfoLog.Write("本次签名字符串长度为:" + operwebret.Length);
                    FlexAliyun.Signatures.SignatureInfo signatureInfo = null;
                    object signatureObject = null;
                    if (SerializeUtils.Deserialize(operwebret, typeof(FlexAliyun.Signatures.SignatureInfo), ref signatureObject, ref errMsg) != 0)
                    {
                        // A nonzero result from the deserializer replaces any message it set with
                        // a fixed one.
                        errMsg = "将签名信息序列时出错！";
                        ret = 5;
                    }
                    else
                    {
                        InfoLog.Write("签名信息序列成功！");
                        signatureInfo = (FlexAliyun.Signatures.SignatureInfo)signatureObject;
                        //查看成功标签。
                        if (signatureInfo.Success == true)
                        {
                            try
                            {
                                if (!Int64.TryParse(signatureInfo.TimeLimit, out this.SignatureLastTime))
                                {
                                    SignatureLastTime = 0;
                                }
                            }
                            catch (Exception ex)
                            { }
                            signature = signatureInfo.SignatureContent;
                            // The date comes from the TimeSignature field, not from this response.
                            signatureTime = string.Format("{0:R}", this.TimeSignature);
                        }
                        else
                        {
                            errMsg = "签名信息序列对象的成功标签为false！";
                            ret = 5;
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                errMsg = ex.Message;
                ret = 5;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                ret = 5;
            }
            finally
            {
                if (sendStream != null)
                {
                    sendStream.Close();
                }
                if (res != null)
                {
                    res.Close();
                }
                if (streamReader != null)
                {
                    streamReader.Close();
                }
                if (gzipStream != null)
                {
                    gzipStream.Close();
                }
            }
            string lcassign = "";
            lcassign = get_assignlocal("YOUR_ACCESS_KEY_SECRET", retsignstr, false);
            return ret;
        }

        public string get_assignlocal(string secret_access_key, string policy, bool isUtf8 = false)
        {
            // Computes an OSS-style signature locally: HMAC-SHA1 of the policy, keyed with the
            // Encoding.Default bytes of the secret, then Base64. InsertLineBreaks breaks lines
            // every 76 characters, but a 20-byte SHA-1 hash encodes to 28 characters, so no break
            // appears.
            HMACSHA1 SHA = new HMACSHA1();
            byte[] bytePolicy;
            if (!isUtf8)
            {
                // ASCII 转utf-8
                Encoding codeAscii = Encoding.GetEncoding("ASCII");
                Encoding codeUtf8 = Encoding.GetEncoding("UTF-8");
                // Non-UTF-8 path: the default-code-page bytes are decoded as ASCII and re-encoded
                // as UTF-8, so plain ASCII passes through unchanged and characters outside ASCII
                // come out as '?'.
                bytePolicy = Encoding.Convert(codeAscii, codeUtf8, Encoding.Default.GetBytes(policy));
                Encoding.Default.GetString(bytePolicy);
            }
            else
            {
                bytePolicy = Encoding.UTF8.GetBytes(policy);
            }
            // HMAC-SHA1加密
            SHA.Key = Encoding.Default.GetBytes(secret_access_key);
            MemoryStream ms = new MemoryStream(bytePolicy);
            byte[] hashCode = SHA.ComputeHash(ms);
            string signature = Convert.ToBase64String(hashCode, Base64FormattingOptions.InsertLineBreaks);
            return signature;
        }
        
        //批量签名获取
        public int get_assign(string signatureContent, ref string signatureReturn, ref string errMsg
            , bool useGzip = false, bool useBase64 = false
            )
        {
            // Batch signing: posts signatureContent to BatchSignatureURL and returns the raw
            // response text in signatureReturn for the caller to parse. Returns 1 for null or
            // empty input, 5 on any request failure with errMsg set, and 0 otherwise.
            if (string.IsNullOrEmpty(signatureContent))
            {
                errMsg = "get_assign 批量: ErrorNullParameters";
                return 1;
            }
            int ret = 0;
            System.Net.HttpWebRequest web = null;
            System.Net.HttpWebResponse res = null;
            Stream sendStream = null;
            Stream receiveStream = null;
            GZipStream gzipStream = null;
            StreamReader streamReader = null;
            string operwebret = string.Empty;
            byte[] bytes = null; byte[] postData = null;
            try
            {
                InfoLog.Write("本次要签名字符串为:" + signatureContent);
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                GC.Collect();
                web = (HttpWebRequest)HttpWebRequest.Create(this.BatchSignatureURL);
                web.Method = "POST";
                web.UserAgent = "User-Agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
                web.Accept = "*/*";
                web.ContentType = "text/html";
                web.Proxy = null;

                // The Content-Encoding header is added only in gzip mode, to match the compressed
                // body built below.
                if (useGzip)
                {
                    web.Headers.Add(HttpRequestHeader.ContentEncoding, "gzip");
                }
                web.Headers.Add("Cookie", this.CookieInfo);
                bytes = System.Text.Encoding.UTF8.GetBytes(signatureContent);
                // Gzip mode Base64-encodes the content, prefixes it with sign_json= and gzips the
                // result; Base64 mode sends that same form text uncompressed; otherwise the raw
                // UTF-8 bytes are posted. Gzip takes precedence when both flags are set.
                if (useGzip)
                {
                    string strJsonBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(signatureContent));
                    postData = ZipUtils.GZipCompressString("sign_json=" + strJsonBase64);
                    InfoLog.Write(string.Format("<{0}>", "sign_json=" + strJsonBase64));
                }
                else if (useBase64)
                {
                    postData = Encoding.UTF8.GetBytes(
                        string.Format("sign_json={0}", Convert.ToBase64String(bytes))
                        );
                }
                else
                {
                    postData = bytes;
                }
                // ContentLength must be the final, possibly compressed, byte count, or writing the
                // body fails.
                web.ContentLength = postData.Length;
                sendStream = web.GetRequestStream();
                sendStream.Write(postData, 0, postData.Length);
                sendStream.Close();
                res = web.GetResponse() as HttpWebResponse;
                receiveStream = res.GetResponseStream();
                // The reply is gunzipped when the server marks it gzip; ContentEncoding is an
                // empty string rather than null when that header is absent.
                if (res.ContentEncoding.ToLower().Contains("gzip"))
                {
                    gzipStream = new GZipStream(receiveStream, CompressionMode.Decompress);
                    streamReader = new StreamReader(gzipStream, System.Text.Encoding.GetEncoding("utf-8"));
                }
                else
                {
                    streamReader = new StreamReader(receiveStream, System.Text.Encoding.GetEncoding("utf-8"));
                }
                signatureReturn = streamReader.ReadToEnd();
                InfoLog.Write("本次签名字符串长度为:" + signatureReturn.Length);
            }
            catch (WebException ex)
            {
                errMsg = ex.Message;
                ret = 5;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                ret = 5;
            }
            finally
            {
                if (sendStream != null)
                {
                    sendStream.Close();
                }
                if (res != null)
                {
                    res.Close();
                }
                if (streamReader != null)
                {
                    streamReader.Close();
                }
                if (gzipStream != null)
                {
                    gzipStream.Close();
                }
            }
            return ret;
        }

    }
}
