/*
 * Sends HTTP requests and returns the response body as a string. Get and Post take a dictionary,
 * URL-encode only the values and join them as key=value pairs. When the server answers with an
 * error status they return that error body instead of throwing, so callers get error text through
 * the same return value as normal results. Request is the path OAuth2 uses. It takes APIParameter
 * values, always appends source=AppKey to the query, and sends a multipart body when any parameter
 * is binary. Unlike Get and Post, it lets error statuses escape as WebException.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Web;
using System.Windows.Forms;

namespace Alvorio.ICPSDK
{
    public class HTTPBase
    {
        /// <summary>
        /// Keys are used as given and values are passed through HttpUtility.UrlEncode; {a:"x y",
        /// b:"1"} gives url?a=x+y&amp;b=1. An empty dictionary leaves the URL unchanged, and a null
        /// one throws at Count.
        /// </summary>
        public string Get(string url, Dictionary<string, string> queryParams)
        {
            // Main URL
            string reqUrl = url;

            if (queryParams.Count > 0)
            {
                reqUrl = url + "?";
                foreach (KeyValuePair<string, string> item in queryParams)
                {
                    reqUrl = reqUrl + item.Key + "=" + HttpUtility.UrlEncode(item.Value);
                    reqUrl += "&";
                }
                // Each pair is followed by '&', so the last separator is trimmed off here.
                reqUrl = reqUrl.TrimEnd('&');
            }

            // URL with querystring parameters

            // Create a new webrequest to the mentioned URL.
            var webRequest = WebRequest.Create(reqUrl);
            webRequest.Method = "GET";

            // Get the response from the server

            try
            {
                using (WebResponse wrsp = webRequest.GetResponse())
                {
                    Stream objStream = wrsp.GetResponseStream();
                    StreamReader objReader = new StreamReader(objStream);
                    return objReader.ReadToEnd();
                }
            }
            catch (WebException exc)
            {
                // 没有服务器回应（超时、连接失败等）时抛出原来的网络错误
                if (exc.Response == null)
                    throw;
                // An error status with a body: the body is read and returned as the result, and
                // the caller must tell it apart from a success by its content.
                using (WebResponse wrsp = exc.Response)
                {
                    Stream objStream = wrsp.GetResponseStream();
                    StreamReader objReader = new StreamReader(objStream);
                    string errorMsg = objReader.ReadToEnd();
                    return errorMsg;
                }
            }
        }


        /// <summary>
        /// Builds the same key=value form string as Get but sends it as an
        /// application/x-www-form-urlencoded body. An empty dictionary posts an empty body.
        /// </summary>
        public string Post(string url, Dictionary<string, string> queryParams)
        {
            WebRequest request = WebRequest.Create(url);

            string postData = "";
            if (queryParams.Count > 0)
            {
                foreach (KeyValuePair<string, string> item in queryParams)
                {
                    postData = postData + item.Key + "=" + HttpUtility.UrlEncode(item.Value);
                    postData += "&";
                }
                postData = postData.TrimEnd('&');
            }

            // Set the Method property of the request to POST. 
            request.Method = "POST";
            // Create POST data and convert it to a byte array. 
            // Set the ContentType property of the WebRequest. 
            request.ContentLength = System.Text.Encoding.Default.GetByteCount(postData);
            request.ContentType = "application/x-www-form-urlencoded";
            // ContentLength was set from the Encoding.Default byte count of the same string
            // written below. The two counts must agree, or writing to or closing the request
            // stream fails.
            try
            {
                // Get the request stream. 
                Stream dataStream = request.GetRequestStream();
                // Write the data to the request stream. 
                dataStream.Write(System.Text.Encoding.Default.GetBytes(postData), 0, System.Text.Encoding.Default.GetByteCount(postData));
                // Close the Stream object. 
                dataStream.Close();
                // Get the response. 
                using (WebResponse response = request.GetResponse())
                {
                    Stream objStream = response.GetResponseStream();
                    StreamReader objReader = new StreamReader(objStream);
                    return objReader.ReadToEnd();
                }
            }
            catch (WebException exc)
            {
                // 没有服务器回应（超时、连接失败等）时抛出原来的网络错误
                if (exc.Response == null)
                    throw;
                using (WebResponse wrsp = exc.Response)
                {
                    Stream objStream = wrsp.GetResponseStream();
                    StreamReader objReader = new StreamReader(objStream);
                    string errorMsg = objReader.ReadToEnd();
                    return errorMsg;
                }
            }

        }

        /// <summary>
        /// The parameters are placed according to the method. GET puts them all in the query. POST
        /// without binary data puts them in both the query and the form body. POST with binary data
        /// leaves only source in the query and sends the parameters as multipart/form-data. Both
        /// query and body are sorted by name through BuildQueryString.
        /// </summary>
        internal string Request(string AppKey, string url, RequestMethod method = RequestMethod.Get, params APIParameter[] parameters)
        {
            var result = string.Empty;

            var builder = new UriBuilder(url);

            var paramString = "";
            var isBinaryData = false;
            // A single binary parameter is enough to switch a POST to multipart, so the scan stops
            // at the first one.
            foreach (var p in parameters)
            {
                if (p.IsBinaryData)
                {
                    isBinaryData = true;
                    break;
                }
            }
            switch (method)
            {
                case RequestMethod.Get:
                    paramString = Utils.BuildQueryString(parameters);
                    break;
                case RequestMethod.Post:
                    if (!isBinaryData)
                    {
                        paramString = Utils.BuildQueryString(parameters);
                    }
                    break;
            }
            // source is always added, so parameters client_id=abc with AppKey K give the query
            // "client_id=abc&source=K". With no parameters the query is just "source=K".
            if (paramString.Length == 0)
            {
                paramString = "source=" + AppKey;
            }
            else
            {
                paramString = paramString + "&source=" + AppKey;
            }

            // Setting Query replaces any query string already present in url.
            builder.Query = paramString;


            var webRequest = WebRequest.Create(builder.Uri) as System.Net.HttpWebRequest;

            // With Expect100Continue off, the POST body is sent straight away rather than after
            // waiting for a 100 Continue reply.
            webRequest.ServicePoint.Expect100Continue = false;
            webRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.0)";


            switch (method)
            {
                case RequestMethod.Get:
                    webRequest.Method = "GET";
                    break;
                case RequestMethod.Post:
                    webRequest.Method = "POST";
                    if (isBinaryData)
                    {
                        // The same boundary string must appear in the Content-Type header and in
                        // every part of the body, so it is created once and passed to
                        // BuildPostData.
                        var boundary = Utils.GetBoundary();
                        webRequest.ContentType = string.Format("multipart/form-data; boundary={0}", boundary);
                        webRequest.AllowWriteStreamBuffering = true;

                        using (var requestStream = webRequest.GetRequestStream())
                        {
                            var formData = Utils.BuildPostData(boundary, parameters);
                            requestStream.Write(formData, 0, formData.Length);
                            requestStream.Close();
                        }
                    }
                    else
                    {
                        // Create POST data and convert it to a byte array. 
                        // Set the ContentType property of the WebRequest. 
                        webRequest.ContentType = "application/x-www-form-urlencoded";
                        // The body is the same sorted, encoded string placed in the query above,
                        // minus the source pair.
                        using (var sw = new StreamWriter(webRequest.GetRequestStream()))
                        {
                            sw.Write(Utils.BuildQueryString(parameters));
                            sw.Close();
                        }

                    }
                    break;
            }

            // An error status makes GetResponse throw WebException, and nothing here catches it,
            // so it reaches the caller.
            using (var response = webRequest.GetResponse())
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    result = reader.ReadToEnd();
                    reader.Close();
                }
                response.Close();
            }
            return result;
        }
    }
}
