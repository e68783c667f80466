/*
 * Describes one unzip job: the archive, the folder to extract into, and a sharing flag.
 */
namespace JxptDown
{
    /// <summary>
    /// 解压任务
    /// </summary>
    public class ZipConfig
    {
        public string ZipFilePath;
        public string ToUnzipDirPath;
        public bool ShareDenyOthers;
    }
}
