/*
 * Converts a Word document into one SWF file per page with Aspose.Words, driven from the command
 * line by a source file and an output directory. Main checks the argument count, that the file
 * exists and that it can be opened exclusively, then calls TransFile and maps each outcome to its
 * own exit code.
 */
using System;
using System.IO;

namespace Word2Swf
{
    internal class Program
    {
        /// <summary>
        /// Exit codes returned by Main; success is 1, not 0.
        /// </summary>
        private const int CORRECT_TRANS = 1;
        private const int ERROR_TRANS = 2;
        private const int ERROR_PATH = 3;
        private const int ERROR_OPEN = 4;
        private const int ERROR_NULL = 5;
        private static int Main(string[] args)
        {
            // Checks run in order and the first failure returns its code.
            if (args.Length != 2)
            {
                Console.WriteLine("用法：Doc2Swf.exe 要处理的WORD.DOC或WORD.DOCX  目标目录名称");
                return ERROR_PATH;
            }
            string inputname = args[0]; //原始文件名和路径           
            string path = args[1]; //生成的路径  
            if (!File.Exists(inputname))
            {
                Console.WriteLine("文件不存在，请确认文件路径和文件名是否正确！");
                return ERROR_NULL;
            }
            if (IsFileInUse(inputname))
            {
                Console.WriteLine("文件已经打开，请关闭文件！");
                return ERROR_OPEN;
            }
            if (TransFile(inputname, path))
            {
                return CORRECT_TRANS;
            }
            return ERROR_TRANS;
        }

        /// <summary>
        /// 由word生成swf文件
        /// </summary>
        /// <param name="strSourceFile">源文档</param>
        /// <param name="strOutput">目标文件夹路径</param>
        /// <returns>true:成功；false:失败</returns>
        public static bool TransFile(string strSourceFile, string strOutput)
        {
            try
            {
                var doc = new Aspose.Words.Document(strSourceFile);
                for (int i = 0; i < doc.PageCount; i++)
                {
                    Console.WriteLine("正在转换第" + (i + 1) + "页...");
                    // The name is the one-based page number joined with a backslash, so page index
                    // 0 with output "out" gives "out\1.swf".
                    string swfFile = strOutput + "\\" + (i + 1) + ".swf";
                    //转swf格式 用了分页方法
                    var saveOptions = new Aspose.Words.Saving.SwfSaveOptions();
                    saveOptions.SaveFormat = Aspose.Words.SaveFormat.Swf;
                    // PageIndex i with PageCount 1 limits each save to a single page, so a
                    // three-page document yields three files.
                    saveOptions.PageIndex = i;
                    saveOptions.PageCount = 1;
                    saveOptions.ViewerIncluded = false;
                    doc.Save(swfFile, saveOptions);

                }
                Console.WriteLine("恭喜：" + "转换工作成功完成。");
                return true;
            }
            catch
            {
                // Any exception lands here, even after some pages were saved; files already
                // written stay on disk.
                Console.WriteLine("对不起，转换失败，请重新编辑并保存一下word文件试试！");
                return false;
            }
        }

        /// <summary>
        /// 函数功能:判断文件是否打开
        /// </summary>
        /// <param name="fileName">文件路径</param>
        /// <returns>bool值</returns>
        public static bool IsFileInUse(string fileName)
        {
            bool Inuse = true;
            FileStream fs = null;
            try
            {
                // FileShare.None makes the open fail while another process holds the file; since
                // any exception leaves Inuse true, an unreadable file also counts as in use.
                fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None);
                Inuse = false;
            }
            catch
            {
            }
            finally
            {
                // The stream is closed at once, so the result only reflects the moment of the
                // call.
                if (fs != null)
                    fs.Close();
            }
            return Inuse;
        }
    }
}
