/*
 * Starts the authorization-code flow from an ASP.NET page. It builds the authorize URL at
 * AuthorizeServer + "/OAuth/Authorize" from the stored properties and redirects the current
 * response to it.
 */
using System.Web;

namespace  Alvorio.ICPSDK
{
    public class WebFormOAuth
    {
        public string AuthorizeServer { get; set; }
        public string AppKey { get; set; }
        public string CallBackUrl { get; set; }

        public string Scope { get; set; }


        public WebFormOAuth() { }

        public WebFormOAuth(string _AuthorizeServer, string _AppKey, string _CallBackUrl, string _Scope)
        {
            AuthorizeServer = _AuthorizeServer;
            AppKey = _AppKey;
            CallBackUrl = _CallBackUrl;
            Scope = _Scope;
        }


        public void Init(string Display = "default", string State = "")
        {

            OAuth2 oauth = new OAuth2();
            string url = oauth.AuthorizeCodeAuthorizeUrl(AuthorizeServer + "/OAuth/Authorize", AppKey, CallBackUrl, Scope, Display, State);

            // Needs a current HttpContext, or this line throws. Response.Redirect with one
            // argument also ends the current response.
            HttpContext.Current.Response.Redirect(url);
        }
    }
}
