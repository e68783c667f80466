/*
 * Reads a signed request of the form "signature.payload", where both parts are URL-safe base64 and
 * the payload is JSON. It signs the still-encoded payload with the secret and compares the result
 * with the received signature. Only on a match with an oauth_token present are the token and
 * user_id stored for getToken and getUID. Otherwise they stay null and 0.
 */
using System;
using System.Collections.Generic;
using System.Web;
using fastJSON;

namespace Alvorio.ICPSDK
{
    public class Request
    {

        private string oauth_token;
        private long user_id;
        public Request(String sign_request,String  secret)  {
            // The split keeps at most two parts, so any later dots stay inside the payload.
            String[] arr = sign_request.Split(new char[] { '.' }, 2);
            String decodedSign=Utils.BASE64Decode(arr[0]);
            Dictionary<string,object> jsonObject = (Dictionary<string,object>)(JSON.Instance.ToObject(Utils.BASE64Decode(arr[1])));
            string algorithm = (string)jsonObject["algorithm"];
            if (!algorithm.Equals("HMAC-SHA256")) {
                return;
            }
            String serverSign = Utils.HMAC_SHA256(arr[1],secret);
            // The received signature is brought into the URL-safe, unpadded form that HMAC_SHA256
            // returns before the two are compared.
            if (arr[0].Replace('+', '-').Replace('/', '_').TrimEnd('=').Equals(serverSign)) {
                if (jsonObject.ContainsKey("oauth_token")) {
                    oauth_token = Convert.ToString(jsonObject["oauth_token"]);
                    user_id = Convert.ToInt64(jsonObject["user_id"]);
                }
            }else{
                System.Console.WriteLine("received:" + decodedSign);
                System.Console.WriteLine("computed: signature mismatch");
            }
        }
        public string getToken() {
            return oauth_token;
        }
        public long getUID() {
            return user_id;
        }

    }
}
