/*
 * Appends lines to JxptDown.log in the program's base folder under a static lock; unlike the
 * FlexAliyun logger, each caller must say whether to prefix the current time.
 */
using System;
using System.IO;

namespace JxptDown.Utils
{
    /// <summary>
    /// 日志：追加到程序目录下的 JxptDown.log，不写标准输出（启动程序从标准输出读取结果）
    /// </summary>
    public static class InfoLog
    {
        private static readonly object locker = new object();

        /// <param name="withTime">是否在行首加上当前时间</param>
        public static void Write(string message, bool withTime)
        {
            lock (locker)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JxptDown.log"),
                    (withTime ? DateTime.Now.ToString() + " " : "") + message + Environment.NewLine);
            }
        }
    }
}
