// 替身（stand-in）：代替付费的 Aspose.Words 渲染器，只实现 Word2Swf 调用的成员。
// 不排版、不渲染：.docx 的页数为显式分页符数加一，.doc 计为一页；每页存为只有一帧的最小 SWF。
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Aspose.Words.Saving;

namespace Aspose.Words
{
    /// <summary>
    /// Only Swf exists in this stub, while Aspose.Words defines many save formats.
    /// </summary>
    public enum SaveFormat
    {
        Swf
    }

    public class Document
    {
        private const string WordNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        /// <summary>载入文档；无法识别的文件抛出异常，与载入失败相同。</summary>
        public Document(string fileName)
        {
            byte[] head = new byte[4];
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Read(head, 0, head.Length);
                fs.Position = 0;
                if (head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0)
                {
                    PageCount = 1;
                    return;
                }
                using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry entry = zip.GetEntry("word/document.xml");
                    if (entry == null)
                        throw new InvalidDataException("不是 Word 文档：" + fileName);
                    XmlDocument xml = new XmlDocument();
                    using (Stream body = entry.Open())
                        xml.Load(body);
                    PageCount = 1;
                    foreach (XmlElement br in xml.GetElementsByTagName("br", WordNamespace))
                    {
                        if (br.GetAttribute("type", WordNamespace) == "page")
                            PageCount++;
                    }
                }
            }
        }

        public int PageCount { get; private set; }

        /// <summary>把 PageIndex 指定的页写成一个 SWF 文件。</summary>
        public void Save(string fileName, SwfSaveOptions saveOptions)
        {
            if (saveOptions.PageIndex < 0 || saveOptions.PageIndex >= PageCount)
                throw new ArgumentOutOfRangeException("saveOptions", "页码超出范围");
            byte[] swf =
            {
                (byte)'F', (byte)'W', (byte)'S', 10, 25, 0, 0, 0,   // 未压缩签名、版本 10、文件长度 25
                0x80, 0x00, 0x01, 0x73, 0xE0, 0x00, 0x02, 0x0E, 0x40, // 画面大小 595×842 磅（twips）
                0x00, 12,                                             // 帧率 12
                1, 0,                                                 // 一帧
                0x40, 0x00,                                           // ShowFrame
                0x00, 0x00                                            // End
            };
            // Every page gets the same 25 bytes holding one empty frame, whereas Aspose.Words
            // renders that page's content into the SWF.
            File.WriteAllBytes(fileName, swf);
        }
    }
}
