using System;
using System.Windows.Forms;

namespace Alvorio.ICPSDK
{	
    /// <summary>
    /// 获取Access_Token使用的delegate
    /// </summary>
    /// <param name="sender">事件侦察器</param>
    /// <param name="token">AccessToken对象，不包含错误描述</param>
    public delegate void DelegateGetTokenCallBack(object sender, AccessToken token);


    /// <summary>
    /// WinFormOAuth组件
    /// </summary>
    public class WinFormOAuth
    {
        /// <summary>
        /// 认证网关地址
        /// </summary>
        public string AuthorizeServer { get; set; }
        /// <summary>
        /// App 身份标识
        /// </summary>
        public string AppKey { get; set; }
       
        /// <summary>
        /// App 回调地址
        /// </summary>
        public string CallBackUrl { get; set; }

        /// <summary>
        /// App 权限申请scope
        /// </summary>
        public string Scope { get; set; }

        /// <summary>
        /// WebBrowser控件
        /// </summary>
        public WebBrowser WebBrowserControl { get; set; }

        /// <summary>
        /// 获取AccessToken的事件
        /// </summary>
        public event DelegateGetTokenCallBack GetTokenCallBack;
        
        /// <summary>
        /// WinFormOAuth
        /// </summary>        
        public WinFormOAuth() { }

        /// <summary>
        /// WinFormOAuth
        /// </summary>        
        /// <param name="_AuthorizeServer">认证网关地址</param>
        /// <param name="_AppKey">App身份标识</param>
        /// <param name="_CallBackUrl">App回调地址</param>
        /// <param name="_Scope">App权限申请scope,可不传</param>
        /// <param name="_WebBrowserControl">WebBrowser控件</param>
        public WinFormOAuth(string _AuthorizeServer, string _AppKey, string _CallBackUrl, string _Scope, WebBrowser _WebBrowserControl)
        {
            this.AuthorizeServer = _AuthorizeServer;
            this.AppKey = _AppKey;
            this.CallBackUrl = _CallBackUrl;
            this.Scope = _Scope;
            this.WebBrowserControl = _WebBrowserControl;
        }
        /// <summary>
        /// 初始化WebBrowser

        /// </summary>
        public void InitBrowser()
        {
            // AuthorizeServer is joined to "/OAuth/Authorize" as it stands, so it should not end
            // with a slash.
            string url = new OAuth2().ImplictAuthorizeUrl(this.AuthorizeServer + "/OAuth/Authorize", this.AppKey , this.CallBackUrl, this.Scope);
            this.WebBrowserControl.Url = new Uri(url);
            // The handler is removed before it is added, so calling this again (to log in again) still
            // raises GetTokenCallBack once for every matching page.
            this.WebBrowserControl.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(WebBrowserControl_DocumentCompleted);
            this.WebBrowserControl.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(WebBrowserControl_DocumentCompleted);
        }

        /// <summary>
        /// 组件内部方法
        /// </summary>
        public void WebBrowserControl_DocumentCompleted(object sender, EventArgs e)
        {
            string currentUrl =  this.WebBrowserControl.Url.ToString();
            // Only pages whose URL starts with CallBackUrl, ignoring case, are parsed; login pages
            // and other navigations pass through untouched.
            if (currentUrl.IndexOf(this.CallBackUrl,StringComparison.OrdinalIgnoreCase) == 0)
            {
               // The token is read from the callback URL itself, since the implicit grant returns
               // it there.
               AccessToken token =  new OAuth2().ImplictAuthorizeParseAccessToken(currentUrl);
               if (this.GetTokenCallBack != null)
                    GetTokenCallBack(sender, token);
            }
        }
    }
}
