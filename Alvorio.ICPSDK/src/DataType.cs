namespace Alvorio.ICPSDK
{
	/// <summary>
	/// 请求的方法
	/// </summary>
	enum RequestMethod
	{
		/// <summary>Get
        /// </summary>
		Get,
		/// <summary>POST
        /// </summary>
		Post,
    }

    /// <summary>
    /// Token检查返回的结果
    /// </summary>
    public enum TokenResult
    {
        /// <summary>
        /// 认证成功
        /// </summary>
        Success,
        /// <summary>
        /// Token已经过期
        /// </summary>
        TokenExpired,
        /// <summary>
        /// Token已经被使用
        /// </summary>
        TokenUsed,
        /// <summary>
        /// Token已经被撤销
        /// </summary>
        TokenRevoked,
        /// <summary>
        /// TOken已经被拒绝
        /// </summary>
        TokenRejected,
        /// <summary>
        /// 其他的未知错误
        /// </summary>
        Other,
    }
    /// <summary>
    /// 分页输出格式
    /// </summary>
    public enum RepostCommentType
    {
        /// <summary>
        /// 不分层级
        /// </summary>
        NoComment,
        /// <summary>
        /// 只分当前微博评论
        /// </summary>
        Current,
        /// <summary>
        /// 只分根微博评论
        /// </summary>
        Orign,
        /// <summary>
        /// 分当前微博+根微博评论
        /// </summary>
        Both
    }
    /// <summary>
    /// 显示类型
    /// </summary> 
    public enum DisplayType
    {
        /// <summary>
        /// 默认
        /// </summary>
        Default,
        /// <summary>
        /// 移动版，当use_plat=1时有效。
        /// </summary>
        Mobile,
        /// <summary>
        /// 弹出框样式，当use_plat=1时有效。
        /// </summary>
        Popup,
        /// <summary>
        /// WAP1.2规范的触屏版，当“use_plat=1”时有效。
        /// </summary>
        Wap12,
        /// <summary>
        /// WAP2.0规范的触屏版，当“use_plat=1”时有效。
        /// </summary>
        Wap20,
        /// <summary>
        /// 为JS组件配备， 默认没有指FORM表单，当use_plat=1时有效。
        /// </summary>
        JS,
        /// <summary>
        /// 为应用公共微博定制页面样式。
        /// </summary>
        ApponWeibo
    }
    /// <summary>
    /// 心情类型
    /// </summary>
    public enum EmotionType
    {
        /// <summary>
        /// 普通
        /// </summary>
        face,
        /// <summary>
        /// 奥运心情
        /// </summary>
        ani,
        /// <summary>
        /// 卡通心情
        /// </summary>
        cartoon
    }
    /// <summary>
    /// 语言类型
    /// </summary>
    public enum LanguageType
    {
        /// <summary>
        /// 简体
        /// cnname表示简体，twname表示繁体
        /// </summary>
        cnname,
        /// <summary>
        /// 繁体
        /// cnname表示简体，twname表示繁体
        /// </summary>

        twname
    }
    /// <summary>
    /// 性别类型
    /// </summary>
    public enum GenderType
    {
        /// <summary>
        /// 男
        /// </summary>
        Male,
        /// <summary>
        /// 女
        /// </summary>
        Female,
        /// <summary>
        /// 未知
        /// </summary>
        Unknown,
    }
    /// <summary>
    /// 推荐用户的类型
    /// </summary>
    public enum HotUserCatagory
    {
        /// <summary>
        /// 全部类型
        /// </summary>
        @default,
        /// <summary>
        /// 影视明星
        /// </summary>
        ent,
        /// <summary>
        /// 港台明星
        /// </summary>
        hk_famous,
        /// <summary>
        /// 模特
        /// </summary>
        model,
        /// <summary>
        /// 达因美食
        /// </summary>
        cooking,
        /// <summary>
        /// 体育名人
        /// </summary>
        sport,
        /// <summary>
        /// 商界名人
        /// </summary>
        finance,
        /// <summary>
        /// IT互联网
        /// </summary>
        tech,
        /// <summary>
        /// 歌手
        /// </summary>
        singer,
        /// <summary>
        /// 作家
        /// </summary>
        writer,
        /// <summary>
        /// 主持人
        /// </summary>
        moderator,
        /// <summary>
        /// 媒体机构
        /// </summary>
        medium,
        /// <summary>
        /// 股市金融
        /// </summary>
        stockplayer
    }
}
