/*
 * Shared test helpers: Paths finds the solution root by walking up from the test binary folder,
 * builds paths to other projects' build outputs and makes unique temp folders. MonoProgram starts
 * a .NET Framework executable under mono, gathers its standard output on a background thread and
 * offers polling waits. StandInServer takes a free loopback port, starts the stubs server with
 * dotnet on it, waits until it accepts connections and maps object keys to files under its own
 * temp root. Dispose ends each process; StandInServer also deletes its folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Security.Tests
{
    /// <summary>测试共用：仓库内各程序的输出位置、临时目录、以 mono 运行的程序和替身服务器。</summary>
    public static class Paths
    {
        static readonly DirectoryInfo testOutput = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// Name of the folder above the test output, so a base of .../bin/Debug/net48 gives Debug;
        /// Output reuses it for other projects.
        /// </summary>
        public static readonly string Configuration = testOutput.Parent.Name;
        public static readonly string Root = FindRoot(testOutput);

        static string FindRoot(DirectoryInfo dir)
        {
            // Recurses upward until a folder holds Security.sln; with no such ancestor it reaches
            // a null Parent and throws.
            return File.Exists(Path.Combine(dir.FullName, "Security.sln")) ? dir.FullName : FindRoot(dir.Parent);
        }

        public static string Output(string project, string file, string framework = "net48")
        {
            // Example: Output("Word2Swf/src", "Word2Swf.exe") gives
            // Root/Word2Swf/src/bin/Debug/net48/Word2Swf.exe when Configuration is Debug.
            return Path.Combine(Root, project, "bin", Configuration, framework, file);
        }

        public static string NewFolder()
        {
            // The "N" GUID format is 32 hex digits without hyphens, so each call gets a fresh
            // folder; Paths never deletes it.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sec-" + Guid.NewGuid().ToString("N"))).FullName;
        }
    }

    /// <summary>以 mono 启动的程序，逐字符收集其标准输出；Dispose 时结束它。</summary>
    public sealed class MonoProgram : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public MonoProgram(string exe, params string[] args)
        {
            // The exe path and every argument are wrapped in double quotes, so paths with spaces
            // stay one argument.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(info);
            // Reading one char at a time shows output before any newline arrives and keeps the
            // pipe drained; the thread is background so it cannot hold the test run open.
            new Thread(() =>
            {
                int c;
                // Read returns -1 at end of stream, which ends the loop.
                while ((c = process.StandardOutput.Read()) >= 0)
                    lock (output) output.Append((char)c);
            }) { IsBackground = true }.Start();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>等待输出中出现 text 第 times 次。</summary>
        public bool WaitFor(string text, int times = 1)
        {
            // n occurrences split into n+1 pieces, so Length > times means at least times
            // occurrences: "ab ab" split on "ab" gives 3 pieces, true for times 2.
            return Eventually(() => Output.Split(new[] { text }, StringSplitOptions.None).Length > times);
        }

        /// <summary>一分钟内 condition 成立</summary>
        public static bool Eventually(Func<bool> condition)
        {
            // The condition is checked first, then 100 ms sleeps up to 600 tries, about one
            // minute.
            for (int i = 0; i < 600; i++, Thread.Sleep(100))
                if (condition())
                    return true;
            return false;
        }

        public int ExitCode()
        {
            // Blocks with no timeout until the program ends.
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            // Kills only a running process, then waits so it has fully exited.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }

    /// <summary>在空闲的回环端口上启动 stubs/StandInServer，对象存于临时目录。</summary>
    public sealed class StandInServer : IDisposable
    {
        readonly Process process;
        public readonly string Root = Paths.NewFolder();
        public readonly int Port;

        public StandInServer()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped so the server can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string dll = Paths.Output(Path.Combine("stubs", "StandInServer"), "StandInServer.dll", "net10.0");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Url + " --root \"" + Root + "\"") { UseShellExecute = false });
            // Up to 300 tries 100 ms apart, about 30 seconds; a SocketException means nothing
            // listens yet.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                try
                {
                    new TcpClient("localhost", Port).Close();
                    return;
                }
                catch (SocketException)
                {
                }
            }
            throw new TimeoutException("替身服务器未启动");
        }

        public string Url
        {
            get { return "http://localhost:" + Port; }
        }

        /// <summary>bucket 主机上某个对象的文件</summary>
        public string Object(string key)
        {
            return Path.Combine(Root, "dsyun", key);
        }

        public void Dispose()
        {
            // The server is killed and awaited before its root folder is deleted.
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Root, true);
        }
    }
}
