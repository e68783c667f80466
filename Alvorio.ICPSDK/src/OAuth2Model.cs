namespace Alvorio.ICPSDK
{
    /// <summary>
    /// response_type 格式
    /// </summary>
    public enum ResponseType
    {
        /// <summary>
        /// 兼容以前的 web|mobile|wireless 都等于 code
        /// </summary>
        Code,

        /// <summary>
        /// Implicit grant: the authorize redirect carries the access token itself instead of a code
        /// to exchange.
        /// </summary>
        Token
    }
    /// <summary>
    /// AccessToken权限许可类型
    /// </summary>
    internal enum GrantType
    {
        /// <summary>
        /// 标准应用场景的权限颁发类型
        /// </summary>
        AuthorizationCode,
        /// <summary>
        /// 密码发放
        /// </summary>
        Password,
        /// <summary>
        /// 刷新AccessToken
        /// </summary>
        RefreshToken
    }
}
