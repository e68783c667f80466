/*
 * Downloads part n of the current file of a shared InputItem: it appends the inclusive byte range
 * filestartw[n]..fileendw[n] to the piece file filenamew[n]. It adds each block to the task's byte
 * count under the item's lock and prints the guid with the whole-task percentage when that text
 * changes. Errors are logged rather than thrown.
 */
using System;
using System.IO;
using System.Net;
using JxptDown.Utils;

namespace JxptDown
{
    /// <summary>
    /// 下载一个文件的第 n 块：请求 filestartw[n]..fileendw[n]，追加到 filenamew[n]
    /// </summary>
    public class HttpFile
    {
        private InputItem item;
        private int n;
        private string url;

        public HttpFile(InputItem item, int n, string url)
        {
            this.item = item;
            this.n = n;
            this.url = url;
        }

        public void receive()
        {
            try
            {
                // Append keeps the bytes a previous run left in the piece file, so a resumed part
                // continues after them; its start offset must already point past those bytes.
                using (FileStream fs = new FileStream(item.filenamew[n], FileMode.Append))
                {
                    //起点已过终点：本块无需下载
                    if (item.filestartw[n] > item.fileendw[n])
                        return;
                    HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
                    // The range is inclusive: start 1000 and end 99999 ask for 99000 bytes.
                    req.AddRange(item.filestartw[n], item.fileendw[n]);
                    if (!string.IsNullOrEmpty(item.cookie))
                        req.Headers.Add("Cookie", item.cookie);
                    if (!string.IsNullOrEmpty(item.ProxyInfo))
                        req.Proxy = new WebProxy(item.ProxyInfo);
                    using (WebResponse res = req.GetResponse())
                    using (Stream ns = res.GetResponseStream())
                    {
                        byte[] buffer = new byte[8192];
                        int len;
                        string last = null;
                        // State is checked before each read, so any state other than Restart stops
                        // the part after its current block; bytes already written stay in the
                        // piece file.
                        while (item.state == ItemState.Restart && (len = ns.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            fs.Write(buffer, 0, len);
                            string progress;
                            lock (item.locker)
                            {
                                item.cursize += len;
                                // Integer percent of the whole task, right-aligned to width 3:
                                // 150000 of 400000 bytes gives " 37".
                                progress = string.Format("{0,3}", (item.cursize * 100 / item.allSize).ToString());
                            }
                            // Each part prints a percentage only when it differs from that part's
                            // last printed one; other parts may print the same value.
                            if (progress != last)
                            {
                                Console.WriteLine(item.guid + " " + progress);
                                InfoLog.Write(item.guid + " " + progress, false);
                                last = progress;
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                InfoLog.Write("HttpFile" + err.Message, false);
            }
            finally
            {
                // Runs on success, on error and after the early return above, so every part ends
                // marked true.
                item.threadw[n] = true;
            }
        }
    }
}
