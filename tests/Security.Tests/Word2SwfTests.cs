/*
 * Runs Word2Swf.exe under mono on small .docx files built in a per-instance temp folder and checks
 * the exit codes and the SWF pages it writes.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Xunit;

namespace Security.Tests
{
    public class Word2SwfTests
    {
        static readonly string exe = Paths.Output(Path.Combine("Word2Swf", "src"), "Word2Swf.exe");
        readonly string folder = Paths.NewFolder();

        /// <summary>一个含 pageBreaks 个显式分页符的 .docx</summary>
        string Docx(int pageBreaks)
        {
            string file = Path.Combine(folder, Path.GetRandomFileName() + ".docx");
            // Each page-break paragraph ends a page and the final paragraph forms the last one, so
            // n breaks give n+1 pages.
            var body = new StringBuilder("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>");
            for (int i = 0; i < pageBreaks; i++)
                body.Append("<w:p><w:r><w:t>page</w:t><w:br w:type=\"page\"/></w:r></w:p>");
            body.Append("<w:p><w:r><w:br/></w:r></w:p></w:body></w:document>");
            // The zip holds only word/document.xml.
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
                writer.Write(body);
            return file;
        }

        int Run(params string[] args)
        {
            using (var program = new MonoProgram(exe, args))
                return program.ExitCode();
        }

        [Fact]
        public void ConvertsEveryPageToItsOwnSwf()
        {
            string target = Directory.CreateDirectory(Path.Combine(folder, "out")).FullName;
            // Two breaks give three pages, expected as 1.swf to 3.swf, with exit code 1.
            Assert.Equal(1, Run(Docx(2), target));
            for (int page = 1; page <= 3; page++)
                Assert.Equal("FWS", Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(target, page + ".swf")), 0, 3));
            Assert.False(File.Exists(Path.Combine(target, "4.swf")));
        }

        [Fact]
        public void RefusesBadArgumentsFilesAndTargets()
        {
            string notWord = Path.Combine(folder, "notes.docx");
            File.WriteAllText(notWord, "plain text");
            // A lone argument with no target folder is expected to give 3.
            Assert.Equal(3, Run(Docx(0)));
            Assert.Equal(5, Run(Path.Combine(folder, "missing.doc"), folder));
            // A plain text file with a .docx name gives 2, the same as a missing target folder.
            Assert.Equal(2, Run(notWord, folder));
            Assert.Equal(2, Run(Docx(0), Path.Combine(folder, "no-such-folder")));
        }

        [Fact]
        public void RefusesAFileHeldOpen()
        {
            // Mono 只在同一进程内执行 FileShare.None，所以在本进程内调用程序入口
            string doc = Docx(0);
            using (new FileStream(doc, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.Equal(4, Assembly.LoadFrom(exe).EntryPoint.Invoke(null, new object[] { new[] { doc, folder } }));
        }
    }
}
