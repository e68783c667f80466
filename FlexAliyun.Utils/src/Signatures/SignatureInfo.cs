/*
 * Public settable properties let XmlSerializer fill the success flag, time limit and signature
 * text.
 */
namespace FlexAliyun.Signatures
{
    /// <summary>
    /// batchGetSignature 返回的签名信息（XML 序列化）
    /// </summary>
    public class SignatureInfo
    {
        public bool Success { get; set; }
        public string TimeLimit { get; set; }
        public string SignatureContent { get; set; }
    }
}
