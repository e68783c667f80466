/*
 * Holds the outcome of one transfer: a FileResultCode and a text, which the tests read as the
 * server's reply, such as a stored byte count.
 */
namespace Alvorio.ICPSDK.Attach
{
    /// <summary>
    /// 传输结果：返回代码与服务器返回的内容（或异常信息）
    /// </summary>
    public class FileResult
    {
        public FileResult(FileResultCode resultCode, string nfyMsg)
        {
            ResultCode = resultCode;
            this.nfyMsg = nfyMsg;
        }

        public FileResultCode ResultCode { get; private set; }
        public string nfyMsg { get; private set; }
    }
}
