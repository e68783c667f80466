/*
 * Handles the client side of OAuth 2.0. It builds authorize URLs for the authorization-code and
 * implicit flows, exchanges an authorization code or a refresh token for tokens, and parses tokens
 * returned in an implicit-flow redirect fragment. The two exchanges post their grant parameters
 * through HTTPBase.Request with the apiKey as source, then parse the JSON reply with the
 * AccessToken constructor. They are declared to return ReturnVal, so callers cast to AccessToken
 * to read the fields. Network and error-status failures surface as WebException from Request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Alvorio.ICPSDK
{
    public class OAuth2
    {
        /// <summary>
        /// refreshToken
        /// </summary>
        /// <param name="accessTokenUrl"></param>
        /// <param name="apiKey"></param>
        /// <param name="secret"></param>
        /// <param name="scope"></param>
        /// <param name="refresh_token"></param>
        /// <returns></returns>
        public ReturnVal RefreshTokenCredentials(string accessTokenUrl, string apiKey, string secret, string scope, string refresh_token)
        {
            // Request sorts these by name and sends them in both the query string and the form
            // body, then adds source=apiKey.
            List<APIParameter> parameters = new List<APIParameter>() { 
                new APIParameter(){Name="client_id",Value=apiKey},
                new APIParameter(){Name="client_secret",Value=secret},
                new APIParameter(){Name="scope",Value=scope},
                new APIParameter(){Name="refresh_token",Value=refresh_token},
                new APIParameter(){Name="grant_type",Value="refresh_token"}
            };
            HTTPBase http = new HTTPBase();
            var result = http.Request(apiKey, accessTokenUrl, RequestMethod.Post, parameters.ToArray());
            // The JSON constructor needs access_token, expires_in and refresh_token in the reply,
            // so a reply without one of them, such as an error object, throws instead of
            // returning.
            return new AccessToken(result);
        }


        /// <summary>
        /// 获取access token
        /// </summary>
        /// <param name="accessTokenUrl"></param>
        /// <param name="code"></param>
        /// <param name="apiKey"></param>
        /// <param name="secret"></param>
        /// <param name="redirect_uri"></param>
        /// <returns></returns>
        public ReturnVal AuthorizeCodeAccessToken(string accessTokenUrl, string code, string apiKey, string secret, string redirect_uri)
        {
            List<APIParameter> parameters = new List<APIParameter>() { 
                new APIParameter(){Name="client_id",Value=apiKey},
                new APIParameter(){Name="client_secret",Value=secret},
                new APIParameter(){Name="grant_type",Value="authorization_code"},
                new APIParameter(){Name="code",Value=code},
                new APIParameter(){Name="redirect_uri",Value=redirect_uri}
            };

            HTTPBase http = new HTTPBase();
            // Same exchange as the refresh grant, using the authorization_code grant. redirect_uri
            // has to be the value used when building the authorize URL for the code.
            var result = http.Request(apiKey, accessTokenUrl, RequestMethod.Post, parameters.ToArray());
            return new AccessToken(result);

        }
        public string AuthorizeCodeAuthorizeUrl(string authorizeUrl, string apiKey, string callbackUrl, string scope, string display = "default", string state = "")
        {
            string result = authorizeUrl + "?";
            result += "response_type=code&";
            result = result + "client_id=" + apiKey + "&";
            result = result + "redirect_uri=" + HttpUtility.UrlEncode(callbackUrl) + "&";
            result = result + "scope=" + HttpUtility.UrlEncode(scope) + "&";
            result = result + "display=" + display + "&";
            result = result + "state=" + HttpUtility.UrlEncode(state);
            return result;
        }

        /// <summary>
        /// 生成授权自动跳转网页 Url（Implicit 方式）， 
        /// 当前方法只生成授权Implicit 代码， 具体的Implicit操作需要和 Web 服务端 做联合操作
        /// 
        /// </summary>
        /// <param name="authorizeUrl"></param>
        /// <param name="apiKey"></param>
        /// <param name="callbackUrl"></param>
        /// <param name="scope"></param>
        /// <returns></returns>
        public string ImplictAuthorizeUrl(string authorizeUrl, string apiKey, string callbackUrl, string scope)
        {
            // Same layout as the code-flow URL, but with response_type=token and display and state
            // fixed to desktop and success.
            string result = authorizeUrl + "?";
            result += "response_type=token&";
            result = result + "client_id=" + apiKey + "&";
            result = result + "redirect_uri=" + HttpUtility.UrlEncode(callbackUrl) + "&";
            result = result + "scope=" + HttpUtility.UrlEncode(scope) + "&";
            result += "display=desktop&";
            result += "state=success";
            return result;
        }

        public AccessToken ImplictAuthorizeParseAccessToken(string callbackReturnUrl)
        {
            string[] callbackParams = callbackReturnUrl.Substring(callbackReturnUrl.IndexOf('#') + 1).Split(new char[] { '&' });
            string access_token = null;
            string expires_in = null;
            string scope = null;
            string refresh_token = null;
            foreach (string param in callbackParams)
            {
                string[] items = param.Split(new char[] { '=' });
                switch (items[0])
                {
                    case "access_token":
                        access_token = items[1];
                        break;
                    case "expires_in":
                        expires_in = items[1];
                        break;
                    case "scope":
                        scope = items[1];
                        break;
                    case "refresh_token":
                        refresh_token = items[1];
                        break;
                }
            }
            return new AccessToken(access_token, expires_in, refresh_token, scope);

        }
    }
}
