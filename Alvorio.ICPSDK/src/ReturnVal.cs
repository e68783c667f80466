/*
 * ReturnVal is an empty base that lets the OAuth2 token methods share one return type. AccessToken
 * holds the four token fields, filled either from a JSON reply or from values given directly.
 */
using System;
using System.Collections.Generic;
using fastJSON;
namespace Alvorio.ICPSDK
{
    public abstract class ReturnVal
    {
    }

    public class AccessToken : ReturnVal
    {

        public string access_token { set; get; }
        public string expires_in { set; get; }

        public string refresh_token { set; get; }
        public string scope { set; get; }


        public AccessToken(String jsonString)
        {
            // Reading a missing key through the indexer throws KeyNotFoundException, so the three
            // required keys must be present. Each value must be a JSON string or null for the cast
            // to succeed. scope alone is optional.
            Dictionary<string, object> jsonObject = (Dictionary<string, object>)(JSON.Instance.ToObject(jsonString));
            access_token = (string)jsonObject["access_token"];
            expires_in = (string)jsonObject["expires_in"];
            refresh_token = (string)jsonObject["refresh_token"];
            if (jsonObject.ContainsKey("scope"))
                scope = (string)jsonObject["scope"];
        }
        public AccessToken(string access_token, string expires_in, string refresh_token, string scope)
        {
            this.access_token = access_token;
            this.expires_in = expires_in;
            this.refresh_token = refresh_token;
            this.scope = scope;

        }

    }


}
