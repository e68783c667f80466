/*
 * Runs the authorization-code flow against the server named by the first argument. It sends the
 * authorize request without following redirects and takes the code from the Location header. It
 * then exchanges the code at /OAuth/Token for an AccessToken and uses that token's refresh_token
 * to get a second one, printing both access tokens.
 */
using System;
using System.Net;
using System.Web;
using Alvorio.ICPSDK;

namespace IcpExample
{
    /// <summary>
    /// 示例：IcpExample.exe 授权服务器地址（如 http://localhost:5080）
    /// 取授权码、换 AccessToken、再刷新，打印两个 access_token。
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            string server = args[0].TrimEnd('/');
            string callback = "http://localhost/callback";
            OAuth2 oauth = new OAuth2();
            // 像浏览器一样打开授权页，从跳转地址中读出 code
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(oauth.AuthorizeCodeAuthorizeUrl(server + "/OAuth/Authorize", "example", callback, "all"));
            // Redirects stay off so the Location header carrying the code can be read here,
            // instead of the request going on to the callback address.
            request.AllowAutoRedirect = false;
            string location;
            using (WebResponse response = request.GetResponse())
                location = response.Headers["Location"];
            string code = HttpUtility.ParseQueryString(new Uri(location).Query)["code"];

            AccessToken token = (AccessToken)oauth.AuthorizeCodeAccessToken(server + "/OAuth/Token", code, "example", "example-secret", callback);
            Console.WriteLine("access_token:  " + token.access_token);
            AccessToken refreshed = (AccessToken)oauth.RefreshTokenCredentials(server + "/OAuth/Token", "example", "example-secret", "all", token.refresh_token);
            Console.WriteLine("refreshed:     " + refreshed.access_token);
        }
    }
}
