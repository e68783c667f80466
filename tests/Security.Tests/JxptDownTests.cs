/*
 * Each test starts JxptDown.exe through MonoProgram with a first task and may send more tasks
 * afterwards. For download tasks it builds an XML list of objects put on the StandInServer bucket
 * host, then checks the files saved under its dl folder. Success is read from the output: "<guid>
 * 400" for a finished download, "<guid> 102" for an unreadable list, "106" for a malformed task,
 * and "100" without "101" after the unzips.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Security.Tests
{
    /// <summary>像启动它的程序那样运行 JxptDown.exe：任务作参数或 UDP 9066，读取标准输出。</summary>
    public class JxptDownTests : IClassFixture<StandInServer>
    {
        static readonly string exe = Paths.Output(Path.Combine("JxptDown", "src"), "JxptDown.exe");
        readonly StandInServer server;
        readonly string folder = Paths.NewFolder();

        public JxptDownTests(StandInServer server)
        {
            this.server = server;
            Directory.CreateDirectory(Path.Combine(folder, "dl"));
        }

        /// <summary>
        /// The content is random but seeded by size, so a given size always gives the same bytes.
        /// </summary>
        byte[] Put(string key, int size)
        {
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            Directory.CreateDirectory(Path.GetDirectoryName(server.Object(key)));
            File.WriteAllBytes(server.Object(key), bytes);
            return bytes;
        }

        /// <summary>下载任务；files 为 (对象 key, reurl)</summary>
        string Download(string guid, params string[][] files)
        {
            string list = Path.Combine(folder, guid + ".xml");
            // Each entry gives a file name, the object's URL on the bucket host, and reurl, the
            // path under the target folder where the file is saved.
            File.WriteAllText(list, "<DSyun>" + string.Concat(files.Select(f => "<file filename=\"" + Path.GetFileName(f[1])
                + "\" url=\"http://dsyun.localhost:" + server.Port + "/" + f[0] + "\" reurl=\"" + f[1] + "\"/>")) + "</DSyun>");
            // The fields are separated by "|": download, p1, i1, tok, target folder, list path,
            // guid and restart.
            return "download|p1|i1|tok|" + folder + "\\dl|" + list + "|" + guid + "|restart";
        }

        static void Send(string task)
        {
            using (var udp = new UdpClient())
                udp.Send(Encoding.UTF8.GetBytes(task), Encoding.UTF8.GetByteCount(task), new IPEndPoint(IPAddress.Loopback, 9066));
        }

        string Saved(params string[] path)
        {
            return Path.Combine(new[] { folder, "dl" }.Concat(path).ToArray());
        }

        [Fact]
        public void DownloadsEveryFileOfTheList()
        {
            // 300001 bytes do not split evenly into four parts, and 3 bytes are fewer than four
            // parts.
            byte[] big = Put("d1/big.bin", 300001), tiny = Put("d1/tiny.txt", 3);
            using (var program = new MonoProgram(exe, Download("G1", new[] { "d1/big.bin", "x/big.bin" }, new[] { "d1/tiny.txt", "x/sub/tiny.txt" })))
            {
                Assert.True(program.WaitFor("G1 400"), program.Output);
                Assert.Equal(big, File.ReadAllBytes(Saved("x", "big.bin")));
                Assert.Equal(tiny, File.ReadAllBytes(Saved("x", "sub", "tiny.txt")));
            }
        }

        [Fact]
        public void ResumesFromPiecesAndRestartsByUdp()
        {
            byte[] expected = Put("d2/f.bin", 400000);
            Directory.CreateDirectory(Saved("r"));
            // The .size file gives the full length that the resumed download expects.
            File.WriteAllText(Saved("r", "f.bin.size"), "400000");
            // 每个线程的块已下载了前 1000 字节（内容特意与服务器不同，以证明续传用了它们）
            for (int k = 0; k < 4; k++)
            {
                // Four parts share 400000 bytes at 100000 each, so piece k's first 1000 bytes land
                // at offset k*100000.
                File.WriteAllBytes(Saved("r", "f.bin" + k + ".dat"), Enumerable.Repeat((byte)9, 1000).ToArray());
                for (int i = 0; i < 1000; i++)
                    expected[k * 100000 + i] = 9;
            }
            string task = Download("G2", new[] { "d2/f.bin", "r/f.bin" });
            using (var program = new MonoProgram(exe, task))
            {
                Assert.True(program.WaitFor("G2 400"), program.Output);
                Assert.Equal(expected, File.ReadAllBytes(Saved("r", "f.bin")));
                // Piece files are deleted once they are merged.
                Assert.False(File.Exists(Saved("r", "f.bin0.dat")));
                // Resending the same task restarts it; WaitFor with 2 waits for the second "G2
                // 400", and the file must stay identical.
                Send(task);
                Assert.True(program.WaitFor("G2 400", 2), program.Output);
                Assert.Equal(expected, File.ReadAllBytes(Saved("r", "f.bin")));
            }
        }

        [Fact]
        public void UnzipsIntoANewFolderOrOneNamedAfterTheZip()
        {
            foreach (string name in new[] { "pack", "other" })
                using (var zip = ZipFile.Open(Path.Combine(folder, name + ".zip"), ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("top.txt").Open()))
                        writer.Write(name);
                    using (var writer = new StreamWriter(zip.CreateEntry("d/inner.txt").Open()))
                        writer.Write("inner");
                }
            // The third field is the target folder; the nested new\out does not exist beforehand.
            using (var program = new MonoProgram(exe, "unzip|" + folder + "\\pack.zip|" + folder + "\\new\\out"))
            {
                Assert.True(Extracted(Path.Combine(folder, "new", "out"), "pack"), program.Output);
                // With an empty target, the archive is extracted into a folder named after the
                // zip, next to it.
                Send("unzip|" + folder + "\\other.zip|");
                Assert.True(Extracted(Path.Combine(folder, "other"), "other"), program.Output);
                Assert.Contains("100", program.Output);
                Assert.DoesNotContain("101", program.Output);
            }
        }

        static bool Extracted(string target, string top)
        {
            string inner = Path.Combine(target, "d", "inner.txt");
            return MonoProgram.Eventually(() => File.Exists(inner) && File.ReadAllText(inner) == "inner")
                && File.ReadAllText(Path.Combine(target, "top.txt")) == top;
        }

        [Fact]
        public void RefusesMalformedTasksAndUnreadableLists()
        {
            using (var program = new MonoProgram(exe, "garbage"))
            {
                Assert.True(program.WaitFor("106"), program.Output);
                // A download task with too few fields also answers 106, so the test waits for the
                // second one.
                Send("download|p1|i1|");
                Assert.True(program.WaitFor("106", 2), program.Output);
                // A list path that does not exist is reported as "G4 102".
                Send("download|p1|i1|tok|" + folder + "\\dl|" + folder + "\\missing.xml|G4|restart");
                Assert.True(program.WaitFor("G4 102"), program.Output);
                // 目标打不开（同名文件夹已存在）的文件被跳过，其后的文件照常下载
                byte[] tiny = Put("d4/t.txt", 5);
                Directory.CreateDirectory(Saved("y", "taken.txt"));
                Send(Download("G5", new[] { "d4/t.txt", "y/taken.txt" }, new[] { "d4/t.txt", "y/t.txt" }));
                // The task still completes with 400, and the second file arrives intact.
                Assert.True(program.WaitFor("G5 400"), program.Output);
                Assert.Equal(tiny, File.ReadAllBytes(Saved("y", "t.txt")));
            }
        }
    }
}
