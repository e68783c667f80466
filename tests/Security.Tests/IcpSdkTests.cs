/*
 * Exercises the ICP SDK against the StandInServer fixture. The tests cover the OAuth2
 * authorization-code, refresh and implicit flows, the WebForm redirect, checking of signed
 * requests, the plain HTTP helper, resumable chunk uploads and two encoding helpers. Browser steps
 * are imitated by requesting the authorize URL without following redirects and reading the
 * Location header. The code and state then come from the callback's query string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using Alvorio.ICPSDK;
using Alvorio.ICPSDK.Attach;
using Alvorio.ICPSDK.ResumableAttach;
using Alvorio.ICPSDK.Util;
using Xunit;

namespace Security.Tests
{
    public class IcpSdkTests : IClassFixture<StandInServer>
    {
        /// <summary>
        /// This callback host is never contacted; only Location headers pointing to it are read.
        /// </summary>
        const string Callback = "http://client.example/callback";
        readonly StandInServer server;
        readonly OAuth2 oauth = new OAuth2();

        public IcpSdkTests(StandInServer server)
        {
            this.server = server;
        }

        string TokenUrl
        {
            get { return server.Url + "/OAuth/Token"; }
        }

        /// <summary>像浏览器一样打开授权页，返回跳转地址</summary>
        string Redirect(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Following the redirect would request the callback host itself; the test needs only
            // the Location header, which carries the code.
            request.AllowAutoRedirect = false;
            using (var response = request.GetResponse())
                return response.Headers["Location"];
        }

        string NewCode()
        {
            // The last argument is the state, which must come back unchanged in the callback.
            string location = Redirect(oauth.AuthorizeCodeAuthorizeUrl(server.Url + "/OAuth/Authorize", "app", Callback, "all", "default", "s1"));
            Assert.StartsWith(Callback + "?", location);
            var query = HttpUtility.ParseQueryString(new Uri(location).Query);
            Assert.Equal("s1", query["state"]);
            return query["code"];
        }

        [Fact]
        public void TradesAnAuthorizationCodeForAToken()
        {
            string code = NewCode();
            var token = (AccessToken)oauth.AuthorizeCodeAccessToken(TokenUrl, code, "app", "secret", Callback);
            Assert.False(string.IsNullOrEmpty(token.access_token));
            Assert.Equal("all", token.scope);
            // An unknown code is refused with 400, which surfaces as a WebException whose Response
            // holds the status.
            var refused = Assert.Throws<WebException>(() => oauth.AuthorizeCodeAccessToken(TokenUrl, "never-issued", "app", "secret", Callback));
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)refused.Response).StatusCode);
        }

        [Fact]
        public void RefreshesAToken()
        {
            var first = (AccessToken)oauth.AuthorizeCodeAccessToken(TokenUrl, NewCode(), "app", "secret", Callback);
            // The refresh uses the refresh_token of the first grant and must yield a different
            // access token.
            var second = (AccessToken)oauth.RefreshTokenCredentials(TokenUrl, "app", "secret", "all", first.refresh_token);
            Assert.False(string.IsNullOrEmpty(second.access_token));
            Assert.NotEqual(first.access_token, second.access_token);
        }

        [Fact]
        public void ImplicitGrantCarriesTheTokenInTheCallback()
        {
            string url = oauth.ImplictAuthorizeUrl(server.Url + "/OAuth/Authorize", "app", Callback, "all");
            // The URL is built in a fixed parameter order, with the callback URL-encoded and
            // display=desktop and state=success appended.
            Assert.Equal(server.Url + "/OAuth/Authorize?response_type=token&client_id=app&redirect_uri=" + HttpUtility.UrlEncode(Callback)
                + "&scope=all&display=desktop&state=success", url);
            // WinFormOAuth 把浏览器到达的整个回调地址交给解析
            AccessToken token = oauth.ImplictAuthorizeParseAccessToken(Redirect(url));
            Assert.False(string.IsNullOrEmpty(token.access_token));
            // expires_in is compared as the string "3600".
            Assert.Equal("3600", token.expires_in);
            Assert.False(string.IsNullOrEmpty(token.refresh_token));
            Assert.Equal("all", token.scope);
        }

        [Fact]
        public void WebFormRedirectsTheResponseToTheAuthorizePage()
        {
            // 测试自己造的 HttpContext：Mono 的 Redirect 需要应用程序路径
            AppDomain.CurrentDomain.SetData(".appPath", Paths.NewFolder() + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // A request URL and an in-memory response writer are enough for Init to set its
            // redirect on HttpContext.Current.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://client.example/", ""), new HttpResponse(new StringWriter()));
            new WebFormOAuth(server.Url, "app", Callback, "all").Init("mobile", "s2");
            // Init answers with a 302 whose target equals the authorize-code URL built from the
            // same values, and following that target yields a code.
            Assert.Equal(302, HttpContext.Current.Response.StatusCode);
            string location = HttpContext.Current.Response.RedirectLocation;
            Assert.Equal(oauth.AuthorizeCodeAuthorizeUrl(server.Url + "/OAuth/Authorize", "app", Callback, "all", "mobile", "s2"), location);
            Assert.Contains("code=", Redirect(location));
        }

        static string Sign(string payload, string secret)
        {
            // This is the scheme Request must verify: HMAC-SHA256 over the ASCII payload with the
            // ASCII secret, in URL-safe base64.
            return Base64URLSafe.Encode(new HMACSHA256(Encoding.ASCII.GetBytes(secret)).ComputeHash(Encoding.ASCII.GetBytes(payload)));
        }

        [Fact]
        public void SignedRequestGivesTokenOnlyWhenTheSignatureMatches()
        {
            string payload = Base64URLSafe.Encode(new JavaScriptSerializer().Serialize(
                new Dictionary<string, object> { { "algorithm", "HMAC-SHA256" }, { "oauth_token", "tok-1" }, { "user_id", 5000000000 } }));
            // The signed request is the signature, a dot, then the payload.
            var signed = new Request(Sign(payload, "app-secret") + "." + payload, "app-secret");
            Assert.Equal("tok-1", signed.getToken());
            Assert.Equal(5000000000, signed.getUID());
            var forged = new Request(Sign(payload, "other-secret") + "." + payload, "app-secret");
            // A signature made with another secret gives no token and UID 0.
            Assert.Null(forged.getToken());
            Assert.Equal(0, forged.getUID());
            // 改动一个字节的签名也被拒绝：改的是单独转成文本时成为替换字符的字节，只比较文本就分不出来
            byte[] sign = new HMACSHA256(Encoding.ASCII.GetBytes("app-secret")).ComputeHash(Encoding.ASCII.GetBytes(payload));
            // This picks a byte in 0x80–0xBF right after an ASCII byte; flipping bit 0 keeps it in
            // that range, so 0x9A becomes 0x9B, for example, and both decode alone to the same
            // replacement character.
            int k = Enumerable.Range(1, sign.Length - 1).First(i => sign[i] >= 0x80 && sign[i] < 0xC0 && sign[i - 1] < 0x80);
            sign[k] ^= 1;
            Assert.Null(new Request(Base64URLSafe.Encode(sign) + "." + payload, "app-secret").getToken());
        }

        [Fact]
        public void PlainHttpReturnsTheBodyOrTheErrorBody()
        {
            var http = new HTTPBase();
            // On success Post returns the response body as text.
            string token = http.Post(TokenUrl, new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "code", NewCode() } });
            Assert.Contains("\"access_token\"", token);
            // With only response_type the server reports invalid_request, and Get returns that
            // error body instead of throwing.
            string error = http.Get(server.Url + "/OAuth/Authorize", new Dictionary<string, string> { { "response_type", "code" } });
            Assert.Contains("invalid_request", error);
            // 参数值经 URL 编码；每次的连接都释放，连续请求多于连接数上限（FlexAliyun 设为 50）也不卡住
            Directory.CreateDirectory(Path.GetDirectoryName(server.Object("a&b.txt")));
            File.WriteAllText(server.Object("a&b.txt"), "hello");
            // The redirect_uri points at the stored object a&b.txt on the bucket host; getting
            // "hello" back shows that the & arrived encoded inside the value and that the redirect
            // was followed.
            var authorize = new Dictionary<string, string> { { "response_type", "code" }, { "client_id", "app" }, { "redirect_uri", "http://dsyun.localhost:" + server.Port + "/a&b.txt" } };
            string signUrl = server.Url + "/evredor_yy/ypt/uploadres/batchGetSignature";
            var policy = new Dictionary<string, string> { { "policy_pre", "PUT\n\n" }, { "policy_next", "\n/dsyun/a&b+c.txt" } };
            // This sends the same signing request through APIParameter objects with string values;
            // the Post below must get the identical signature.
            string signed = http.Request("app", signUrl, RequestMethod.Post, policy.Select(p => new APIParameter { Name = p.Key, Value = p.Value }).ToArray());
            // Sixty rounds exceed the 50-connection limit, so a connection left open would make a
            // later call wait.
            for (int i = 0; i < 60; i++)
            {
                Assert.Equal("hello", http.Get(server.Url + "/OAuth/Authorize", authorize));
                Assert.Equal(signed, http.Post(signUrl, policy));
            }
            // 没有服务器回应时是网络错误本身
            Assert.Throws<WebException>(() => http.Get("http://localhost:1/", authorize));
            Assert.Throws<WebException>(() => http.Post("http://localhost:1/", policy));
            string multipart = http.Request("app", TokenUrl, RequestMethod.Post,
                new APIParameter { Name = "grant_type", Value = "authorization_code" },
                new APIParameter { Name = "code", Value = NewCode() },
                new APIParameter { Name = "pic", Value = new byte[] { 0, 1, 2, 255 } });
            Assert.Contains("\"access_token\"", multipart);
        }

        [Fact]
        public void ResumableAttachAppendsChunksWithAToken()
        {
            var client = new Client();
            string url = server.Url + "/Attach/Upload";
            string guid = Guid.NewGuid().ToString("N");
            // A call with only a guid reports the bytes stored so far, "0" for a new guid.
            FileResult empty = client.Call(url, guid);
            Assert.Equal(FileResultCode.OK, empty.ResultCode);
            Assert.Equal("0", empty.nfyMsg);
            byte[] chunk = Encoding.UTF8.GetBytes("first chunk");
            // Each chunk sent with token "tok" returns the new total: 11, then 22, for the 11-byte
            // text.
            Assert.Equal(chunk.Length.ToString(), client.CallWithBinary(url, "application/octet-stream", chunk, chunk.Length, guid, "tok").nfyMsg);
            Assert.Equal((2 * chunk.Length).ToString(), client.CallWithBinary(url, "application/octet-stream", chunk, chunk.Length, guid, "tok").nfyMsg);
            // An empty token gives ServerError, and the stored total stays 22.
            Assert.Equal(FileResultCode.ServerError, client.CallWithBinary(url, "application/octet-stream", chunk, chunk.Length, guid, "").ResultCode);
            Assert.Equal((2 * chunk.Length).ToString(), client.Call(url, guid).nfyMsg);
        }

        [Fact]
        public void HelpersAsTheyStand()
        {
            // Its standard base64 contains '+' (from "?>>" and ">>~") and '/' (from "ts?"), so
            // Encode must replace both; 12 bytes need no padding.
            string text = "subjects?>>~";
            string encoded = Base64URLSafe.Encode(text);
            Assert.DoesNotContain("+", encoded);
            Assert.DoesNotContain("/", encoded);
            // BASE64Decode must accept the URL-safe alphabet.
            Assert.Equal(text, Utils.BASE64Decode(encoded.TrimEnd('=')));
            // The two floats print joined by a comma, with no space.
            Assert.Equal("30.5,120.25", new Coordinate(30.5f, 120.25f).ToString());
        }
    }
}
