namespace Alvorio.ICPSDK.Data
{
    /// <summary>
    /// 返回传输代码
    /// </summary>
    public enum DataResultCode
    {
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
