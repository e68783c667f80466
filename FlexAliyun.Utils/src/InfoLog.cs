/*
 * Appends debug lines to FlexAliyun.log in the program's base folder, with an optional time
 * prefix; a static lock makes appends from threads of this process run one at a time.
 */
using System;
using System.IO;

namespace FlexAliyun
{
    /// <summary>
    /// 调试日志：追加到程序目录下的 FlexAliyun.log，不写标准输出（调用方从标准输出读取进度）
    /// </summary>
    public static class InfoLog
    {
        private static readonly object locker = new object();

        /// <param name="withTime">是否在行首加上当前时间</param>
        public static void Write(string message, bool withTime = true)
        {
            lock (locker)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FlexAliyun.log"),
                    (withTime ? DateTime.Now.ToString() + " " : "") + message + Environment.NewLine);
            }
        }
    }
}
