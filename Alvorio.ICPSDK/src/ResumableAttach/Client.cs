/*
 * Posts to an upload endpoint, naming the file in a FileGuid header. Call sends an empty body;
 * CallWithBinary sends one chunk of bytes and also sets a Token header. Both pass the response to
 * HandleResult, which always reports OK with the body text. Any exception, including the
 * WebException raised for an error status, is turned into a ServerError result carrying the
 * exception message rather than being thrown.
 */
using System;
using System.Net;
using Alvorio.ICPSDK.Attach;

namespace Alvorio.ICPSDK.ResumableAttach
{
    public class Client
    {

        /// <summary>
        /// override the method for SATKN.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="body"></param>
        public virtual void SetAuth(HttpWebRequest request, System.IO.Stream body) { }

        /// <summary>
        /// for POST with empty request body.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public FileResult Call(string url, string FileGuid)
        {
            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Headers.Add("FileGuid", FileGuid);
                request.Method = "POST";
                // With ContentLength 0 and no request stream opened, the POST goes out with
                // headers only.
                request.ContentLength = 0;
                request.ContentType = "application/octet-stream";
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    return HandleResult(response);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                return new FileResult(FileResultCode.ServerError, ex.Message);
            }
        }

        /// <summary>
        /// for POST with binary request body.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="contentType"></param>
        /// <param name="body"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public FileResult CallWithBinary(string url, string contentType, byte[] body, long length, string FileGuid, string Token)
        {
            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Headers.Add("FileGuid", FileGuid);
                request.Headers.Add("Token", Token);
                request.Method = "POST";
                request.ContentType = contentType;
                // The whole array is written, so length has to equal body.Length. A different
                // value makes the write or the stream close throw, and that ends up as a
                // ServerError result.
                request.ContentLength = length;
                using (System.IO.Stream requestStream = request.GetRequestStream())
                    requestStream.Write(body, 0, body.Length);
                using (var response = request.GetResponse() as HttpWebResponse)
                {
                    return HandleResult(response);
                }
            }
            catch (Exception ex)
            {
                return new FileResult(FileResultCode.ServerError, ex.Message);
            }
        }

        /// <summary>
        /// The status code is not checked, so any response that reaches here becomes OK with its
        /// full body read as text.
        /// </summary>
        public static FileResult HandleResult(HttpWebResponse response)
        {
            using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                String content = reader.ReadToEnd();
                return new FileResult(FileResultCode.OK, content);
            }
        }
    }
}
