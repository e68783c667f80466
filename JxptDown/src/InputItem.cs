/*
 * Holds the shared state of one download task, read and written by several threads. This state
 * covers the file list and the next file's index, byte counts for progress, the state that part
 * threads check before each read, and per-part arrays describing the current file's pieces.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace JxptDown
{
    /// <summary>
    /// 任务状态
    /// </summary>
    public enum ItemState
    {
        /// <summary>等待下载（新任务或 restart）</summary>
        Wait,
        /// <summary>正在下载，或已下载完成</summary>
        Restart,
        /// <summary>挂起</summary>
        Hangup,
        /// <summary>删除</summary>
        Deleted
    }

    /// <summary>
    /// 一条下载任务
    /// </summary>
    public class InputItem
    {
        public string cookie;
        public string despath;
        public string xmlpath;
        public string guid;
        public ItemState state;
        public string ProxyInfo;
        /// <summary>
        /// Guards cursize, which every part thread increments while it computes the percentage.
        /// </summary>
        public object locker = new object();
        public List<fileInfo> fileList = new List<fileInfo>();
        /// <summary>
        /// allSize is the divisor of the progress percentage in each part thread, so it must be
        /// non-zero once parts start.
        /// </summary>
        public long allSize;
        public long cursize;
        /// <summary>下一个要下载的文件</summary>
        public int index;
        /// <summary>每个文件的下载线程数（iThreadNum）</summary>
        public int thread = 4;
        /// <summary>一个文件合并完成时置位</summary>
        public ManualResetEvent eventWait = new ManualResetEvent(false);
        public bool sizeflag;

        // 当前文件各线程的完成标志、分块文件名、起点、块长减一、终点
        public bool[] threadw;
        public string[] filenamew;
        public long[] filestartw;
        public long[] filesizew;
        public long[] fileendw;
    }

    /// <summary>
    /// 任务中的一个文件
    /// </summary>
    public class fileInfo
    {
        public string url;
        public string filepath;
        public long filesize;
        public FileStream HBStream;
    }

    /// <summary>
    /// 合并线程的参数
    /// </summary>
    public class HBInfo
    {
        public string filepath;
        public string url;
        public int index;
        public FileStream HBStream;
    }
}
