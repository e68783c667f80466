// 替身（stand-in）：Aspose.Words 的 SWF 保存选项，只含 Word2Swf 设置的成员。
namespace Aspose.Words.Saving
{
    public class SwfSaveOptions
    {
        public SaveFormat SaveFormat { get; set; }
        public int PageIndex { get; set; }
        public int PageCount { get; set; }
        public bool ViewerIncluded { get; set; }
    }
}
