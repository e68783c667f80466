/*
 * Runs as a hidden, minimized form that takes text commands and either downloads the files listed
 * in an XML manifest or extracts a zip archive, reporting progress as lines on the console.
 * Commands arrive once through the public input field at load and afterwards as UDP datagrams on
 * loopback port 9066. AddTask routes "download|" commands through AddTaskEx into ItemChange, which
 * measures every file and adds an InputItem to inputList, and "unzip|" commands to a separate
 * extraction thread. A single DownThread loop, started on the first download, splits each file
 * into byte ranges fetched by HttpFile threads, while an hbfile thread per file appends the
 * finished parts into the target file and signals the item's eventWait so the next file can begin.
 * The listener, the download loop and hbfile share inputList and coordinate through each item's
 * locker and state, while the form timer ends the process after a stretch in which no item is
 * waiting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Net.Sockets;
using JxptDown.Utils;
using System.Xml;

namespace JxptDown
{
    public partial class Form1 : Form
    {
        #region 解压用到
        /// <summary>
        /// Win32 open call used only as a probe: if the file can be opened read-write the handle is
        /// closed at once and a FileStream is opened instead; a result equal to HFILE_ERROR means
        /// the open failed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern IntPtr _lopen(string lpPathName, int iReadWrite);
        /// <summary>
        /// Releases the handle that _lopen returned, so the probe holds no lock on the file when
        /// the FileStream is created.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);
        /// <summary>
        /// Combined with OF_SHARE_DENY_NONE in every _lopen call, so the probe asks for read-write
        /// access without excluding other openers.
        /// </summary>
        public const int OF_READWRITE = 2;
        public const int OF_SHARE_DENY_NONE = 0x40;
        /// <summary>
        /// Value _lopen returns on failure; compared against the probe result in UnZipFile and
        /// DownThread.
        /// </summary>
        public readonly IntPtr HFILE_ERROR = new IntPtr(-1);
        #endregion

        /// <summary>
        /// Bound to loopback port 9066 in the constructor and read only by the listen thread.
        /// </summary>
        UdpClient uc;

        /// <summary>
        /// Binds the socket before starting the listener thread, so if the port is already taken
        /// the constructor throws and no listener starts.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            inputList = new List<InputItem>();
            // Binding to IPAddress.Loopback means only datagrams sent from the same machine reach
            // this socket.
            uc = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9066));
            Thread threadListen = new Thread(new ThreadStart(listen));
            // Listening runs on its own thread, so a blocking Receive never stalls the form's
            // message loop.
            threadListen.Start();
        }

        /// <summary>
        /// Receives one datagram per loop pass, decodes it as UTF-8 and hands it to AddTask on this
        /// thread; any exception ends the loop, is logged, and no further commands are received.
        /// </summary>
        private void listen()
        {
            try
            {
                // Receive overwrites this endpoint with the sender's address on every call, so its
                // starting value only satisfies the ref parameter.
                IPEndPoint remoteIpep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 9066);
                while (true)
                {
                    //接收数据位置
                    byte[] strb = uc.Receive(ref remoteIpep);
                    string str = Encoding.UTF8.GetString(strb);
                    if (!string.IsNullOrEmpty(str))
                    {
                        int sep = str.IndexOf('|');
                        // Logs only the text before the first '|', for example "socket接收_download"
                        // for a download command, so the cookie fields that follow are not written
                        // to the log.
                        InfoLog.Write("socket接收_" + (sep == -1 ? str : str.Substring(0, sep)), false);
                        // Download commands go through ItemChange, which makes HTTP requests for
                        // every file, so this thread receives nothing more until that work
                        // returns.
                        AddTask(str);
                    }
                }
            }
            catch (Exception err)
            {
                InfoLog.Write(err.ToString(), false);
            }
        }

        /// <summary>
        /// 校验服务器证书
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="certificate"></param>
        /// <param name="chain"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        private static bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Accepts a server certificate only when the framework reports no policy errors;
            // ItemChange installs this as the process-wide callback before https requests.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Hides the form on load and processes the initial command held in the input field.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                this.Hide();
                // Turns off the WinForms check that throws when controls are touched from a thread
                // other than the one that created them; ItemChange starts timer1 from whichever
                // thread calls it.
                Control.CheckForIllegalCrossThreadCalls = false;
                // If input was never assigned, AddTask receives null, prints 106 and logs a
                // parameter error; the UDP listener still keeps running.
                AddTask(input);
            }
            catch (Exception err)
            {
                InfoLog.Write("Form1_Load" + err.ToString(), false);
            }
        }
        /// <summary>
        /// 解析任务
        /// </summary>
        /// <param name="args">任务列表</param>
        private void AddTask(string args)
        {
            // Null or empty commands print 106, the code this class writes for bad parameters, and
            // are otherwise ignored.
            if (string.IsNullOrEmpty(args))
            {
                Console.WriteLine("106");
                InfoLog.Write("输入参数个数有误", true);
                return;
            }


            // Lower-casing is used only for the prefix test, so "Download|..." and "download|..."
            // both match while act keeps the original case of paths and tokens.
            string keyFlag = args.ToLower();
            // A command with no '|' at all cannot carry arguments and is rejected with 106.
            int index = args.IndexOf("|");
            if (index == -1)
            {
                Console.WriteLine("106");
                InfoLog.Write("输入参数个数有误", true);
                return;
            }
            // Everything after the first '|' becomes the argument string; for
            // "unzip|C:\a.zip|C:\out" act is "C:\a.zip|C:\out".
            string act = args.Substring(index + 1);

            //下载
            if (keyFlag.StartsWith("download|"))
            {
                // The two prefixes are distinct, so at most one branch runs; a command with any
                // other prefix is silently ignored.
                DealWithDownload(act);
            }
            //解压
            if (keyFlag.StartsWith("unzip|"))
            {
                DealWithUnzip(act);
            }
        }
        /// <summary>
        /// 处理下载解析
        /// </summary>
        /// <param name="args"></param>
        private void DealWithDownload(string args)
        {
            // Fields in order: person_id, identity_id, token, destination folder, manifest path,
            // task guid, state text, and an optional proxy value.
            string[] arg = args.Split('|');
            // Seven fields describe a direct download; the eighth, when present, becomes ProxyInfo
            // and makes DownThread use a single part per file.
            if (arg.Length != 7 && arg.Length != 8)
            {
                Console.WriteLine("106");
                InfoLog.Write("输入参数个数有误", true);
                return;
            }
            // Parsing errors inside AddTaskEx, such as a missing manifest, are caught there and
            // only logged.
            AddTaskEx(arg);
        }
        /// <summary>
        /// 处理解压解析
        /// </summary>
        /// <param name="args"></param>
        private void DealWithUnzip(string args)
        {
            // Exactly two fields are required: the archive path and the folder to extract into,
            // which may be empty.
            string[] arg = args.Split('|');
            if (arg.Length != 2)
            {
                Console.WriteLine("106");
                InfoLog.Write("输入参数个数有误", true);
                return;
            }

            //解压任务
            InfoLog.Write("开始解压", true);
            ZipConfig config = new ZipConfig();
            config.ZipFilePath = arg[0];
            config.ToUnzipDirPath = arg[1];
            // Always true on this path, so the archive is opened with FileShare.None during
            // extraction.
            config.ShareDenyOthers = true;

            // Extraction runs on its own thread so the listener can keep accepting commands while
            // a large archive is unpacked.
            Thread t = new Thread(new ParameterizedThreadStart(WorkThreadUnzip));
            t.Start(config);
        }
        /// <summary>
        /// 处理解压任务
        /// </summary>
        /// <param name="obj"></param>
        private void WorkThreadUnzip(object obj)
        {
            // The thread is started only from DealWithUnzip with a ZipConfig, so the null branch
            // guards against any other argument.
            ZipConfig config = obj as ZipConfig;
            if (config == null)
            {
                Console.WriteLine("106");
                InfoLog.Write("输入参数个数有误", true);
                return;
            }
            //错误信息
            string err = string.Empty;
            //解压是否成功
            string message = string.Empty;
            try
            {
                // A false result logs the reason UnZipFile put in message and prints 101; an
                // exception prints 106 and its text is logged in the finally block.
                if (!UnZipFile(config.ZipFilePath, config.ToUnzipDirPath, config.ShareDenyOthers, ref message))
                {
                    InfoLog.Write(message, true);
                    Console.WriteLine("101");
                }
            }
            catch (Exception err1)
            {
                Console.WriteLine("106");
                err = "解压有误" + err1.Message;
            }
            finally
            {
                if (!string.IsNullOrEmpty(err))
                {
                    InfoLog.Write(err, true);
                }
            }
        }
        /// <summary>
        /// 解压方法
        /// </summary>
        /// <param name="zipFilePath"></param>
        /// <param name="unZipDir"></param>
        /// <param name="shareDeny"></param>
        /// <param name="err"></param>
        /// <returns></returns>
        public bool UnZipFile(string zipFilePath, string unZipDir, bool shareDeny, ref string err)
        {
            // Returns true after extracting, or true without extracting in one case described
            // below; on false, err holds the reason.
            err = "";
            if (zipFilePath == string.Empty)
            {
                err = "压缩文件不能为空！";
                return false;
            }
            if (!File.Exists(zipFilePath))
            {
                err = "压缩文件不存在！";
                return false;
            }
            bool finish = false;
            bool result = false;
            //功能：解压zip格式的文件。
            //参数：zipFilePath 压缩文件路径
            //参数：unZipDir    解压文件存放路径,为空时默认与压缩文件同一级目录下，跟压缩文件同名的文件夹
            //参数：err 出错信息
            //返回值：解压是否成功
            FileStream fs = null;

            try
            {
                // An empty target uses the archive's name without extension beside it, for example
                // C:\data\pack.zip gives C:\data\pack.
                if (unZipDir == string.Empty)
                    unZipDir = zipFilePath.Replace(Path.GetFileName(zipFilePath), Path.GetFileNameWithoutExtension(zipFilePath));
                // A trailing backslash is needed because subdirectory paths are later built by
                // plain string concatenation with unZipDir.
                if (!unZipDir.EndsWith("\\"))
                    unZipDir += "\\";
                // Retries every 100 ms while the archive cannot be opened, either because _lopen
                // fails or because opening throws the localized "file in use by another process"
                // message; finish records that at least one wait happened.
                while (!ExitUnzipThread)
                {
                    try
                    {
                        IntPtr vHandle = _lopen(zipFilePath, OF_READWRITE | OF_SHARE_DENY_NONE);
                        if (vHandle == HFILE_ERROR)
                        {
                            finish = true;
                            // EventWaitFor is never set in the shown code, so this call acts as a
                            // 100 ms pause.
                            EventWaitFor.WaitOne(100);
                        }
                        else
                        {
                            CloseHandle(vHandle);
                            if (shareDeny)
                                fs = new FileStream(zipFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                            else
                                fs = new FileStream(zipFilePath, FileMode.Open, FileAccess.ReadWrite);
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Matches the Chinese-localized IOException text for a sharing violation;
                        // any other error stops the loop with its message in err and fs left null.
                        if (e.Message.IndexOf("正由另一进程使用，因此该进程无法访问此文件") == -1)
                        {
                            err = e.Message;
                            break;
                        }
                        finish = true;
                        EventWaitFor.WaitOne(100);
                    }
                }
                if (fs != null)
                {

                    // When the archive had to be waited for and the target folder already exists,
                    // result becomes true and the extraction block below is skipped.
                    if (finish)
                    {
                        if (!Directory.Exists(unZipDir))
                            Directory.CreateDirectory(unZipDir);
                        else
                        {
                            result = true;
                        }
                    }
                    if (!result)
                    {
                        // CreateDirectory does nothing when the folder already exists, so this is
                        // harmless after the creation just above.
                        Directory.CreateDirectory(unZipDir);
                        InfoLog.Write("开始解压", true);
                        long lenNum = fs.Length;
                        // Full normalized root, still ending in a backslash, that every entry's
                        // resolved path must start with.
                        string unZipRoot = Path.GetFullPath(unZipDir);
                        using (ZipInputStream s = new ZipInputStream(fs))
                        {
                            ZipEntry theEntry;
                            // Entries are read sequentially from the archive stream; the loop also
                            // stops if ExitUnzipThread becomes true.
                            while ((theEntry = s.GetNextEntry()) != null && !ExitUnzipThread)
                            {
                                // Prints progress as a three-digit percentage of the archive bytes
                                // consumed so far, for example 512 of 2048 bytes prints 025.
                                Console.WriteLine("{0:D3}", (s.Position * 100) / lenNum);
                                string entryPath = Path.GetFullPath(Path.Combine(unZipDir, theEntry.Name));
                                // Resolving the combined path first means a name such as
                                // "..\x.txt" that climbs above the extraction root is logged and
                                // skipped instead of written.
                                if (!entryPath.StartsWith(unZipRoot, StringComparison.OrdinalIgnoreCase))
                                {
                                    InfoLog.Write("跳过目录外的压缩项:" + theEntry.Name, true);
                                    continue;
                                }
                                string nowDir = Path.GetDirectoryName(theEntry.Name);
                                string fileName = Path.GetFileName(theEntry.Name);
                                // Creates the entry's parent folders inside the root before the
                                // file is written.
                                if (nowDir.Length > 0)
                                    Directory.CreateDirectory(unZipDir + nowDir);
                                if (!nowDir.EndsWith("\\"))
                                    nowDir += "\\";
                                // Directory entries have an empty file name and produce no file.
                                if (fileName != String.Empty)
                                {
                                    using (FileStream streamWriter = File.Create(entryPath))
                                    {
                                        int size = 2048;
                                        byte[] data = new byte[size];
                                        while (!ExitUnzipThread)
                                        {
                                            // Each read asks for at most 2047 bytes because of the
                                            // Length - 1 count; a return of zero or less marks the
                                            // end of the current entry.
                                            size = s.Read(data, 0, data.Length - 1);
                                            if (size <= 0)
                                                break;
                                            streamWriter.Write(data, 0, size);
                                        }
                                    }
                                }
                            }
                        }
                        // Extraction reached the end of the entries, so 100 is printed and the
                        // method reports success.
                        Console.WriteLine("{0:D3}", 100);
                        result = true;
                    }
                }
                if (result)
                    Console.WriteLine("{0:D3}", 100);
            }
            catch (Exception e)
            {
                err = e.Message;
            }
            finally
            {
                // The archive stream is closed on every path, including failures during
                // extraction.
                if (fs != null)
                    fs.Close();
            }
            return result;
        }


        /// <summary>一条输入</summary>
        public string input;

        /// <summary>输入列表</summary>
        List<InputItem> inputList;

        #region 新的处理任务方法
        /// <summary>
        /// 添加任务
        /// </summary>
        /// <param name="args">任务列表</param>
        private void AddTaskEx(string[] args)
        {
            try
            {
                InputItem item = new InputItem();
                // Joins the first three fields into a Cookie header value, for example 7, 2 and
                // abc give "person_id=7;identity_id=2;token=abc".
                item.cookie = "person_id=" + args[0] + ";identity_id=" + args[1] + ";token=" + args[2];
                item.despath = args[3];
                item.xmlpath = args[4];
                item.guid = args[5];
                string state = args[6];
                // hangup maps to Hangup, deleted to Deleted, and both restart and any unrecognized
                // text map to Wait.
                ItemState its = ItemState.Wait;
                if (state == "hangup")
                    its = ItemState.Hangup;
                else if (state == "restart")
                    its = ItemState.Wait;
                else if (state == "deleted")
                    its = ItemState.Deleted;
                // A guid already in inputList only gets its state changed under that item's locker
                // and the method returns, so a repeated command pauses, resumes or removes a
                // running task without re-reading its manifest.
                for (int i = 0; i < inputList.Count; i++)
                {
                    if (inputList[i].guid == item.guid)
                    {
                        lock (inputList[i].locker)
                        {
                            inputList[i].state = its;
                            return;
                        }
                    }
                }
                item.state = its;
                if (args.Length == 8)
                {
                    // Any non-empty proxy value switches DownThread to one part per file for this
                    // item.
                    item.ProxyInfo = args[7];
                }
                InfoLog.Write("当前添加一个任务", false);
                // The new item reaches inputList only after ItemChange has checked every file's
                // size.
                ItemChange(ref item);
            }
            catch (Exception err)
            {
                InfoLog.Write("AddTask" + err.ToString(), false);
            }
        }
        #endregion
        /// <summary>添加任务</summary>
        /// <param name="args">任务列表</param>
        private void AddTask(string[] args)
        {
            try
            {
                // Same parsing and state rules as AddTaskEx, with a matching guid only updating
                // the existing item's state.
                InputItem task = new InputItem();
                task.cookie = "person_id=" + args[0] + ";identity_id=" + args[1] + ";token=" + args[2];
                task.despath = args[3];
                task.xmlpath = args[4];
                task.guid = args[5];
                string stateText = args[6];
                ItemState newState = ItemState.Wait;
                if (stateText == "hangup")
                    newState = ItemState.Hangup;
                else if (stateText == "restart")
                    newState = ItemState.Wait;
                else if (stateText == "deleted")
                    newState = ItemState.Deleted;
                for (int i = 0; i < inputList.Count; i++)
                {
                    if (inputList[i].guid != task.guid)
                        continue;
                    lock (inputList[i].locker)
                    {
                        inputList[i].state = newState;
                        return;
                    }
                }
                task.state = newState;
                if (args.Length == 8)
                    task.ProxyInfo = args[7];
                InfoLog.Write("当前添加一个任务", false);
                ItemChange(ref task);
            }
            catch (Exception err)
            {
                InfoLog.Write("AddTask" + err.ToString(), false);
            }
        }



        /// <summary>
        /// 任务发生变更重新下载
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private void ItemChange(ref InputItem item)
        {
            try
            {
                //step 0:read xml
                XmlDocument xml = new XmlDocument();
                // The manifest must have a root DSyun element whose file children carry filename,
                // url and reurl attributes; a missing element or attribute throws and is reported
                // below.
                xml.Load(item.xmlpath);
                XmlNode DSyun = xml.SelectSingleNode("DSyun");
                string filename = string.Empty;
                string url = string.Empty;
                string reurl = string.Empty;

                //step 1:make directory
                if (!Directory.Exists(item.despath))
                {
                    // Builds the destination folder one '/'-separated segment at a time, creating
                    // each missing level in turn.
                    string[] dirs = item.despath.Split('/');
                    string curpath = string.Empty;
                    string dir = string.Empty;
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        if (dirs[i] == null)
                            break;
                        dir = dirs[i];
                        curpath = Path.Combine(curpath, dir);
                        if (!Directory.Exists(curpath))
                            Directory.CreateDirectory(curpath);
                    }
                }
                //step 2:keep files,calc size
                item.allSize = 0;
                item.cursize = 0;
                XmlNodeList nodeList = DSyun.SelectNodes("file");
                for (int i = 0; i < nodeList.Count; i++)
                {
                    filename = nodeList[i].Attributes["filename"].Value;
                    url = nodeList[i].Attributes["url"].Value;
                    reurl = nodeList[i].Attributes["reurl"].Value;
                    HttpWebRequest req = null;
                    long size;
                    try
                    {
                        // For https the process-wide certificate callback is installed and
                        // HTTP/1.0 is used for the request.
                        if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                        {
                            ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CheckValidationResult);
                            req = WebRequest.Create(url) as HttpWebRequest;
                            req.ProtocolVersion = HttpVersion.Version10;
                        }
                        else
                            req = WebRequest.Create(url) as HttpWebRequest;
                        if (!string.IsNullOrEmpty(item.cookie))
                        {
                            // The task's cookie is sent with every size request.
                            req.Headers.Add("Cookie", item.cookie);
                        }

                        // Issues a full request only to read ContentLength, then aborts it so the
                        // body is not downloaded here.
                        size = req.GetResponse().ContentLength;
                        req.Abort();
                        item.allSize += size;
                    }
                    catch (Exception except)
                    {
                        InfoLog.Write(except.Message + "__文件名:" + filename, false);
                        // A file whose size request fails is logged and left out of fileList, so
                        // it is never downloaded and does not count toward allSize.
                        continue;
                    }
                    // Every reurl segment except the last becomes a subfolder under despath; for
                    // "a/b/c.zip" the file is saved as despath\a\b followed by the filename
                    // attribute, not by "c.zip".
                    string[] dirs = reurl.Split('/');
                    string dir = null;
                    string curpath = item.despath;
                    for (int j = 0; j < dirs.Length - 1; j++)
                    {
                        dir = dirs[j];
                        curpath = Path.Combine(curpath, dir);
                        if (!Directory.Exists(curpath))
                            Directory.CreateDirectory(curpath);
                    }
                    string path = Path.Combine(curpath, filename);
                    fileInfo fi = new fileInfo();
                    fi.url = url;
                    fi.filepath = path;
                    fi.filesize = size;
                    item.fileList.Add(fi);
                }
                // From here DownThread can see the item; it starts in the state given by the
                // command.
                inputList.Add(item);
                // flocker makes sure only one DownThread is ever started; fthread is set only here
                // and stays true afterwards.
                lock (flocker)
                {
                    if (fthread == false)
                    {
                        fthread = true;
                        Thread t = new Thread(DownThread);
                        t.Start();
                        timercount = 0;
                        // Each start resets the idle counter, so the process-exit countdown in
                        // timer1_Tick begins again.
                        timer1.Start();
                    }
                }
            }
            catch (Exception err)
            {
                // Prints the task guid followed by 102 when loading the manifest or probing files
                // fails; the item is then not added.
                Console.Write(item.guid + " 102");
                InfoLog.Write("ItemChange:" + err.Message, false);
            }
        }
        /// <summary>
        /// 下载多任务处理线程
        /// </summary>
        private void DownThread()
        {
            // Counts consecutive passes in which no item was in Wait; after three such passes
            // haswait turns false, which lets timer1_Tick start its exit countdown.
            int wi = 0;
            while (true)
            {
                try
                {
                    int noWorkInput = 0;
                    // inputList is read here without flocker, while the listener thread can add
                    // items to it.
                    for (int i = 0; i < inputList.Count; i++)
                    {
                        bool work = false;
                        lock (inputList[i].locker)//外部调用线程会进入
                        {
                            if (inputList[i].state == ItemState.Wait)
                            {
                                work = true;
                                wi = 0;
                                haswait = true;
                                // A waiting item whose files have all been handled is marked
                                // Restart and reported with 400 without downloading anything;
                                // continue moves on to the next item.
                                if (inputList[i].index == inputList[i].fileList.Count)
                                {
                                    inputList[i].state = ItemState.Restart;
                                    InfoLog.Write(inputList[i].guid + " 400", false);
                                    Console.WriteLine(inputList[i].guid + " 400");
                                    continue;
                                }
                            }
                            else if (inputList[i].state == ItemState.Hangup)
                            {
                                work = false;
                                noWorkInput++;
                                // Only the last of all items can make noWorkInput equal the count,
                                // so wi rises once per pass in which every item was idle.
                                if (noWorkInput == inputList.Count)
                                {
                                    wi++;
                                    if (wi == 3)
                                        haswait = false;
                                }
                            }
                            else
                            {
                                work = false;
                                noWorkInput++;
                                if (noWorkInput == inputList.Count)
                                {
                                    wi++;
                                    if (wi == 3)
                                        haswait = false;
                                }
                            }
                            if (!work)
                            {
                                // Closes merge streams held by files of any item that is not
                                // waiting, releasing them while a download is paused or removed.
                                foreach (fileInfo fi in inputList[i].fileList)
                                {
                                    if (fi.HBStream != null)
                                        fi.HBStream.Close();
                                }
                                continue;
                            }
                        }//spin end
                        lock (inputList[i].locker)
                        {
                            if (work)
                                inputList[i].state = ItemState.Restart;//1.新开刚安装时,2.更新重开时.只要是重新开始下载的都置为1,不在下载状态的都是0
                        }//end
                        // Each file is split into four byte ranges downloaded in parallel; with a
                        // proxy a single range is used and item.thread is set to 1.
                        int iThreadNum = 4;//线程个数
                        if (!string.IsNullOrEmpty(inputList[i].ProxyInfo))
                        {
                            iThreadNum = 1;
                            inputList[i].thread = 1;
                        }
                        //遍历文件列表开始下载
                        for (int j = inputList[i].index; j < inputList[i].fileList.Count; j++)
                        {
                            if (j != inputList[i].index)
                                inputList[i].eventWait.WaitOne();
                            // Stops this item's file loop as soon as the listener or hbfile has
                            // moved the state away from Restart.
                            if (inputList[i].state != ItemState.Restart)
                                break;
                            //step 1:set check
                            bool end = false;
                            if (File.Exists(inputList[i].fileList[j].filepath))
                            {
                                end = true;
                                FileInfo check = new FileInfo(inputList[i].fileList[j].filepath);
                                // An empty file left by an earlier attempt is treated as not yet
                                // downloaded.
                                if (check.Length == 0)
                                    end = false;
                            }
                            if (end)
                            {
                                FileInfo check = new FileInfo(inputList[i].fileList[j].filepath);
                                //如果文件存在
                                //如果文件大小与记录的文件大小相同,表示已下载完成,否则将文件删除重新下载
                                //step 2:compare size
                                if (check.Length == inputList[i].fileList[j].filesize)
                                {
                                    inputList[i].cursize += check.Length;
                                    string res = (inputList[i].cursize * 100 / inputList[i].allSize).ToString();
                                    System.Console.WriteLine(inputList[i].guid + " " + string.Format("{0,3}", res));
                                    InfoLog.Write(inputList[i].guid + " " + string.Format("{0,3}", res), false);
                                    inputList[i].index++;
                                    if (inputList[i].index == inputList[i].fileList.Count)
                                    {
                                        System.Console.WriteLine(inputList[i].guid + " 400");
                                        InfoLog.Write(inputList[i].guid + " 400", false);
                                    }
                                    continue;
                                }
                                else
                                {
                                    // A file of the wrong size is removed and downloaded again.
                                    File.Delete(inputList[i].fileList[j].filepath);
                                }
                            }
                            else if (File.Exists(inputList[i].fileList[j].filepath + ".size"))
                            {
                                FileStream file = new FileStream(inputList[i].fileList[j].filepath + ".size", FileMode.Open);
                                StreamReader sr = new StreamReader(file);
                                string text = sr.ReadLine();
                                sr.Close();
                                file.Close();
                                // If the expected size has changed, the sidecar and every part
                                // file (filepath plus part number plus ".dat", such as a.zip0.dat)
                                // are deleted and the file starts over.
                                if (text != inputList[i].fileList[j].filesize.ToString())
                                {
                                    File.Delete(inputList[i].fileList[j].filepath + ".size");
                                    for (int k = 0; k < iThreadNum; k++)
                                    {
                                        File.Delete(inputList[i].fileList[j].filepath + k.ToString() + ".dat");
                                    }
                                }
                                else if (!inputList[i].sizeflag)
                                {
                                    inputList[i].sizeflag = true;
                                    for (int k = 0; k < iThreadNum; k++)
                                    {
                                        if (File.Exists(inputList[i].fileList[j].filepath + k.ToString() + ".dat"))
                                        {
                                            FileInfo fin = new FileInfo(inputList[i].fileList[j].filepath + k.ToString() + ".dat");
                                            lock (inputList[i].locker)
                                            {
                                                inputList[i].cursize += fin.Length;
                                            }
                                        }
                                    }
                                }
                            }
                            //部分下载队列,根据信号同步下一个下载文件执行下载合并操作
                            inputList[i].eventWait.Reset();
                            inputList[i].sizeflag = true;

                            //step 3:make threads
                            inputList[i].threadw = new bool[inputList[i].thread];
                            inputList[i].filenamew = new string[inputList[i].thread];
                            inputList[i].filestartw = new long[iThreadNum];
                            inputList[i].filesizew = new long[iThreadNum];
                            inputList[i].fileendw = new long[iThreadNum];
                            // Range split example: a 10-byte file with four parts gives stepsize 2
                            // and lastsize 4, so the ranges start at 0, 2, 4 and 6 with inclusive
                            // ends 1, 3, 5 and 9.
                            long stepsize = inputList[i].fileList[j].filesize / iThreadNum;
                            long lastsize = stepsize + inputList[i].fileList[j].filesize % iThreadNum;    //配置文件的时候，已经附带考虑了文件大小小于线程数的情况
                            // Written only when absent, so an existing matching sidecar keeps its
                            // content across restarts.
                            if (!File.Exists(inputList[i].fileList[j].filepath + ".size"))
                            {
                                FileStream file = new FileStream(inputList[i].fileList[j].filepath + ".size", FileMode.Create);
                                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(inputList[i].fileList[j].filesize.ToString());
                                file.Write(bytes, 0, bytes.Length);
                                file.Close();
                            }
                            for (int k = 0; k < iThreadNum; k++)
                            {
                                // threadw[k] false means part k has not finished; hbfile waits
                                // until every flag is true.
                                inputList[i].threadw[k] = false;
                                //file name for per thread
                                inputList[i].filenamew[k] = inputList[i].fileList[j].filepath + k.ToString() + ".dat";
                                //from begin or breakpoint
                                if (File.Exists(inputList[i].filenamew[k]))
                                {
                                    FileInfo fin = new FileInfo(inputList[i].filenamew[k]);
                                    inputList[i].filestartw[k] = stepsize * k + fin.Length;
                                }
                                else
                                    inputList[i].filestartw[k] = stepsize * k;
                                //set end size
                                if (k < iThreadNum - 1)
                                    inputList[i].filesizew[k] = stepsize - 1;
                                else
                                    inputList[i].filesizew[k] = lastsize - 1;
                                // fileendw holds the inclusive last byte offset of part k within
                                // the whole file.
                                inputList[i].fileendw[k] = stepsize * k + inputList[i].filesizew[k];
                            }
                            bool stflag = false;
                            bool exists = false;
                            bool FileSuccess = true;
                            FileStream stream = null;

                            //判断文件是否存在,不存在就创建,存在就以读写模式打开
                            if (File.Exists(inputList[i].fileList[j].filepath))
                            {
                                exists = true;
                            }
                            else
                            {
                                // The parent folder is derived from the last backslash in the path
                                // and is created when missing.
                                DirectoryInfo path = new DirectoryInfo(inputList[i].fileList[j].filepath.Substring(0, inputList[i].fileList[j].filepath.LastIndexOf("\\")));
                                if (!path.Exists)
                                {
                                    path.Create();
                                }
                            }
                            // Same open-with-retry pattern as UnZipFile: waits 100 ms while
                            // another process holds the file and gives up on any other error.
                            while (true)
                            {
                                try
                                {
                                    if (!exists)
                                        stream = new FileStream(inputList[i].fileList[j].filepath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                                    else
                                    {
                                        IntPtr vHandle = _lopen(inputList[i].fileList[j].filepath, OF_READWRITE | OF_SHARE_DENY_NONE);
                                        if (vHandle == HFILE_ERROR)
                                        {
                                            stflag = true;
                                            EventWaitFor.WaitOne(100);
                                        }
                                        else
                                        {
                                            CloseHandle(vHandle);
                                            stream = new FileStream(inputList[i].fileList[j].filepath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                                        }
                                    }
                                    if (stream != null)
                                        break;
                                }
                                catch (Exception e)
                                {
                                    if (e.Message.IndexOf("正由另一进程使用，因此该进程无法访问此文件") == -1)
                                    {
                                        FileSuccess = false;
                                        break;
                                    }
                                    stflag = true;
                                    EventWaitFor.WaitOne(100);
                                }
                            }
                            //获取文件大小失败
                            if (!FileSuccess)
                            {
                                inputList[i].eventWait.Set();
                                continue;
                            }
                            // If the file had to be waited for and now already has the expected
                            // length, it is treated as complete and 400 is printed while the item
                            // is still in Restart.
                            if (stflag)
                            {
                                if (stream.Length == inputList[i].fileList[j].filesize)
                                {
                                    if (stream != null)
                                        stream.Close();
                                    inputList[i].eventWait.Set();
                                    if (inputList[i].state == ItemState.Restart)
                                    {
                                        System.Console.WriteLine(inputList[i].guid + " 400");
                                        InfoLog.Write(inputList[i].guid + " 400", false);
                                    }
                                    continue;
                                }
                                // Otherwise writing restarts at offset 0, because hbfile appends
                                // the parts from the stream's current position.
                                stream.Seek(0, SeekOrigin.Begin);
                            }
                            //step 4 run thread of net
                            Thread[] m_thread = new Thread[iThreadNum];
                            HttpFile[] httpfile = new HttpFile[iThreadNum];
                            for (int n = 0; n < iThreadNum; n++)
                            {
                                // Each HttpFile receives the item, its part number and the URL,
                                // and the range values set up above are read from that item.
                                httpfile[n] = new HttpFile(inputList[i], n, inputList[i].fileList[j].url);
                                m_thread[n] = new Thread(httpfile[n].receive);
                                m_thread[n].Start();
                            }

                            //step 5 run thread of hb files
                            HBInfo hinfo = new HBInfo();
                            hinfo.filepath = inputList[i].fileList[j].filepath;
                            hinfo.url = inputList[i].fileList[j].url;
                            // hbfile identifies the item by its position in inputList.
                            hinfo.index = i;
                            hinfo.HBStream = stream;
                            // Keeping the stream on the fileInfo lets the idle branch above close
                            // it when the item is paused.
                            inputList[i].fileList[j].HBStream = stream;
                            Thread m_hbthread = new Thread(hbfile);
                            m_hbthread.Start(hinfo);
                            //wait current input signal if it is last file
                            if (j == inputList[i].fileList.Count - 1)
                            {
                                // The last file of an item is also waited for, so 400 is printed
                                // only after its merge has signalled.
                                inputList[i].eventWait.WaitOne();
                                if (inputList[i].state == ItemState.Restart)
                                {
                                    System.Console.WriteLine(inputList[i].guid + " 400");
                                    InfoLog.Write(inputList[i].guid + " 400", false);
                                }
                            }

                        }//for end file list
                    }//for end inputlist
                    // Short pause between full passes over the list so an idle loop does not spin.
                    Thread.Sleep(20);
                }
                catch (Exception err)
                {
                    // Errors are logged and the while loop starts another pass, so this thread
                    // never ends.
                    InfoLog.Write("DownThread" + err.ToString(), false);
                }
            }//while end
        }
        /// <summary>
        /// Watches the part threads of one file: when every part has finished it appends the part
        /// files in order into the target stream, deletes the parts and the .size file, advances
        /// the item's index and signals eventWait.
        /// </summary>
        public void hbfile(object obj)
        {
            try
            {
                HBInfo info = obj as HBInfo;
                while (true)
                {
                    bool flag = true;
                    lock (inputList[info.index].locker)//问题所在
                    {
                        // Leaving Restart means the task was paused, removed or re-queued, so the
                        // merge stops, its stream is closed and the file loop is released.
                        if (inputList[info.index].state != ItemState.Restart)
                        {
                            inputList[info.index].eventWait.Set();
                            if (info.HBStream != null)
                            {
                                info.HBStream.Close();
                            }
                            return;
                        }
                    }
                    for (int i = 0; i < inputList[info.index].thread; i++)
                    {
                        // A false flag means part i is still in progress; the pass is marked
                        // incomplete and the check repeats after 100 ms.
                        if (!inputList[info.index].threadw[i])
                        {
                            flag = false;
                            Thread.Sleep(100);
                        }
                        else
                        {
                            FileInfo fi = new FileInfo(inputList[info.index].filenamew[i]);
                            // A part flagged finished but shorter than its range is downloaded
                            // again from where its data ends.
                            if (fi.Length < inputList[info.index].filesizew[i])//未下载完成
                            {
                                lock (inputList[info.index].locker)
                                {
                                    if (inputList[info.index].state != ItemState.Restart)
                                    {
                                        inputList[info.index].eventWait.Set();
                                        return;
                                    }
                                }
                                inputList[info.index].threadw[i] = false;
                                flag = false;
                                // fileendw minus filesizew is the part's original start, so adding
                                // the file length resumes right after the saved bytes; for example
                                // a range 2 to 3 with one byte saved restarts at 3.
                                inputList[info.index].filestartw[i] = inputList[info.index].fileendw[i] - inputList[info.index].filesizew[i] + fi.Length;
                                HttpFile hf = new HttpFile(inputList[info.index], i, info.url);
                                Thread m_subthread;
                                m_subthread = new Thread(hf.receive);
                                m_subthread.Start();//启动线程，下载文件
                            }
                        }
                    }
                    if (flag)
                        break;
                }
                byte[] buffer = new byte[512];
                // Parts are appended in number order, rebuilding the file's original byte order,
                // and each part file is deleted once copied.
                for (int m = 0; m < inputList[info.index].thread; m++)
                {
                    using (FileStream file = new FileStream(inputList[info.index].filenamew[m], FileMode.Open))
                    {
                        int len = 0;
                        while ((len = file.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            info.HBStream.Write(buffer, 0, len);
                        }
                    }
                    File.Delete(inputList[info.index].filenamew[m]);
                }
                info.HBStream.Close();
                File.Delete(info.filepath + ".size");
                // Advancing index records this file as done, so a later pass over the item resumes
                // after it.
                inputList[info.index].index++;
                // Releases the file loop in DownThread to start the next file.
                inputList[info.index].eventWait.Set();
            }
            catch (Exception err)
            {
                InfoLog.Write("hbfile" + err.ToString(), false);
            }
        }

        /// <summary>
        /// Guarded by flocker in ItemChange; becomes true when the download loop is started.
        /// </summary>
        public bool fthread;
        public int threadrun;
        public object flocker = new object();
        /// <summary>
        /// Starts true so the exit countdown cannot begin until DownThread has seen three idle
        /// passes.
        /// </summary>
        bool haswait = true;

        /// <summary>
        /// Runs every 60 seconds, the interval set in the designer; three ticks in a row with
        /// haswait false, about three minutes idle, end the whole process.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!haswait)
                {
                    timercount++;
                    if (timercount == 3)
                    {
                        //单系统进程退出
                        Environment.Exit(0);
                    }
                }
                else
                {
                    //如果添加新任务，进入DownThread时，haswait置为true，无任务，则重新开始计时，统计添加新任务与无任务的时间之和
                    //先前计时作废
                    timercount = 0;
                }
            }
            catch (Exception err)
            {
                InfoLog.Write("Timer:" + err.ToString(), false);
            }
        }

        /// <summary>
        /// Checked by UnZipFile's retry and extraction loops, which stop once it becomes true.
        /// </summary>
        private bool ExitUnzipThread = false;
        /// <summary>
        /// Counts consecutive idle ticks; ItemChange and any tick with haswait true reset it to
        /// zero.
        /// </summary>
        private int timercount = 0;

        /// <summary>
        /// Sends a HEAD request with the given timeout and returns the numeric status as text, such
        /// as "200"; failures, including error statuses that make GetResponse throw, return the
        /// exception message instead.
        /// </summary>
        public static string GetWebStatusCode(string url, int timeout)
        {
            HttpWebRequest request = null;
            try
            {
                request = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
                request.Method = "HEAD";
                request.Timeout = timeout;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                return Convert.ToInt32(response.StatusCode).ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (request != null)
                {
                    // The request is aborted on both success and failure to release its
                    // connection.
                    request.Abort();
                    request = null;
                }
            }
        }

        /// <summary>
        /// Never set in the shown code, so every WaitOne(100) on it simply waits 100 ms.
        /// </summary>
        private ManualResetEvent EventWaitFor = new ManualResetEvent(false);

        public void test()
        {
        }
    }
}
