namespace Alvorio.ICPSDK.Attach
{
    /// <summary>
    /// 返回传输代码
    /// </summary>
    public enum FileResultCode
    {
        /// <summary>
        /// 客户端异常，参数不正确，图片大小不正确，图片格式不正确
        /// </summary>
        ClientError = 104,
        /// <summary>
        /// 正常返回
        /// </summary>
        OK = 200,
        /// <summary>
        /// 授权问题
        /// </summary>
        Unauthorized = 401,
        /// <summary>
        /// 异常，查看nfyMsg
        /// </summary>
        ServerError = 500
    }
}
