/*
 * Sends POST requests to paths under BaseUrl and reads each reply into a Response. Form posts take
 * a dictionary, URL-encode it and write it in one go. Multipart uploads are split into three steps
 * that must run in order. First, BeginRequest writes the part headers and sets a ContentLength
 * that already counts the closing boundary. Next, the caller writes exactly contentLength payload
 * bytes to the request stream. Last, EndRequest writes the closing boundary and reads the reply.
 * Each request gets a fresh cookie container, so cookies never carry over between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using drarinex.shared.Helpers;

namespace drarinex.shared.Entities
{
    /// <summary>
    /// Holds all the functionality needed to make a request to drarinex enterprise.
    /// </summary>
    public static class Requester
    {
        #region Constants
        /// <summary>
        /// CreateRequest and GetResponse put this in front of every relative url they are given.
        /// </summary>
        public const string BaseUrl = "http://www.drarinex.example/quadrangle/";
        /// <summary>
        /// Holds the delimiter as it appears in the body, with its leading "--". The Content-Type
        /// header drops those two dashes through Substring(2).
        /// </summary>
        public const string Boundary = "-----------------------------7d71481b306dc";
        #endregion

        /// <summary>
        /// ServicePointManager is process-wide, so this setting also applies to web requests made
        /// outside this class.
        /// </summary>
        static Requester()
        {
            // Work around web servers supporting HTTP 100
            ServicePointManager.Expect100Continue = false;
        }

        #region MangleGuid
        /// <summary>
        /// Example: the default ToString gives 36 characters with four hyphens, and removing the
        /// hyphens leaves 32 hex digits.
        /// </summary>
        public static string MangleGuid(Guid guid)
        {
            string str = guid.ToString();

            return str.Replace("-", "");
        }
        #endregion

        #region MakeRequest variants

        /// <summary>
        /// Posts an empty form, which is a zero-length body, with no session cookie.
        /// </summary>
        public static Response MakeRequest(string url)
        {
            return MakeRequest(url, new Dictionary<string, string>());
        }

        /// <summary>
        /// Sends the whole payload in one write between BeginRequest and EndRequest, with the
        /// session cookie attached.
        /// </summary>
        public static Response MakeRequest(string url, byte[] data, string contentType, string name, string filename)
        {
            HttpWebRequest request = BeginRequest(url, data.Length, contentType, name, filename, true);

            Stream stream = request.GetRequestStream();

            stream.Write(data, 0, data.Length);

            return EndRequest(request);
        }
        #endregion

        #region BeginRequest

        /// <summary>
        /// contentLength must be the exact number of payload bytes the caller will write before
        /// calling EndRequest. That count goes into the declared Content-Length.
        /// </summary>
        public static HttpWebRequest BeginRequest(string url, long contentLength, string contentType, string name, string filename, bool useSessionId)
        {
            HttpWebRequest req = (HttpWebRequest)CreateRequest(url, string.Format("multipart/form-data; boundary={0}", Boundary.Substring(2)), useSessionId);

            req.KeepAlive = true;
            req.Timeout = 60000;
            req.Accept = "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, application/xaml+xml, application/vnd.ms-xpsdocument, application/x-ms-xbap, application/x-ms-application, application/ag-plugin, application/x-shockwave-flash, */*";
            req.Expect = string.Empty;
            req.UserAgent = "drarinex";

            StringBuilder postData = new StringBuilder();

            postData.AppendLine(Boundary);
            postData.AppendLine("Content-Disposition: form-data; name=\"MAX_FILE_SIZE\"");
            postData.AppendLine();
            // A form field sent ahead of the file part, with the value 20000000.
            postData.AppendLine("20000000");
            postData.AppendLine(Boundary);
            postData.AppendFormat("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n", name, filename);
            postData.AppendFormat("Content-Type: {0}\r\n", contentType);
            postData.AppendLine();

            byte[] dataBeforeFile = Encoding.ASCII.GetBytes(postData.ToString());

            // The total is payload + preamble + the trailer EndRequest writes. The trailer is
            // "\r\n" + Boundary + "--\r\n", which is Boundary.Length + 6 ASCII bytes.
            req.ContentLength = contentLength + dataBeforeFile.Length + Boundary.Length + 6;

            // ContentLength has to be set before the request stream is opened. The stream is left
            // open for the caller to write the payload.
            Stream stream = req.GetRequestStream();
            stream.Write(dataBeforeFile, 0, dataBeforeFile.Length);

            return req;
        }

        /// <summary>
        /// Finishes a request begun by BeginRequest. It closes the request stream and then waits
        /// for the server's reply.
        /// </summary>
        public static Response EndRequest(HttpWebRequest request)
        {
            Stream stream = request.GetRequestStream();
            stream.Flush();

            byte[] dataAfterFile = Encoding.ASCII.GetBytes(string.Format("\r\n{0}--\r\n", Boundary));

            stream.Write(dataAfterFile, 0, dataAfterFile.Length);
            stream.Flush();
            stream.Close();

            return GetResult(request, stream);
        }

        #endregion

        public static Response MakeRequest(string url, Dictionary<string, string> postData)
        {
            return MakeRequest(url, postData, false);
        }

        public static Response MakeRequest(string url, Dictionary<string, string> postData, bool useSessionId)
        {
            byte[] data = GetPostData(postData);

            WebRequest req = CreateRequest(url, "application/x-www-form-urlencoded", useSessionId);

            req.ContentLength = data.Length;

            Stream stream = req.GetRequestStream();

            stream.Write(data, 0, data.Length);
            stream.Flush();

            stream.Close();

            return GetResult(req, stream);
        }

        #region private methods

        /// <summary>
        /// Reads the whole response body in chunks until Read returns 0 and decodes it as UTF-8. It
        /// returns the body together with the response cookies. If GetResponse throws, stream still
        /// refers to the caller's request stream, and that is what the finally block closes.
        /// </summary>
        private static Response GetResult(WebRequest request, Stream stream)
        {
            try
            {
                WebResponse resp = request.GetResponse();

                stream = resp.GetResponseStream();

                MemoryStream buffer = new MemoryStream();

                int read = 1;

                while (read > 0)
                {
                    byte[] readBuffer = new byte[16834];

                    read = stream.Read(readBuffer, 0, readBuffer.Length);
                    // On the last pass read is 0, so nothing is written.
                    buffer.Write(readBuffer, 0, read);
                }

                return new Response(Encoding.UTF8.GetString(buffer.ToArray()), ((HttpWebResponse)resp).Cookies);
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Every request is a POST. When useSessionId is set, the only cookie sent is "uniqueid",
        /// holding SubscriberInfo.Current.GuidAsString for that host and path "/".
        /// </summary>
        private static WebRequest CreateRequest(string url, string contentType, bool useSessionId)
        {
            WebRequest req = WebRequest.Create(string.Format("{0}{1}", BaseUrl, url));

            // A null proxy means the request goes out directly, bypassing any system-wide proxy.
            req.Proxy = ProxyHelper.GetDefaultProxy();
            req.Method = "POST";
            req.ContentType = contentType;

            CookieContainer cookieContainer = new CookieContainer();
            if (useSessionId)
                cookieContainer.Add(new Cookie("uniqueid", SubscriberInfo.Current.GuidAsString, "/", "www.drarinex.example"));
            ((HttpWebRequest)req).CookieContainer = cookieContainer;

            return req;
        }

        /// <summary>
        /// Uses the default method with no body. The caller owns the returned response and must
        /// close it.
        /// </summary>
        public static HttpWebResponse GetResponse(string url)
        {
            WebRequest req = WebRequest.Create(string.Format("{0}{1}", BaseUrl, url));

            req.Proxy = ProxyHelper.GetDefaultProxy();

            return (HttpWebResponse)req.GetResponse();
        }


        /// <summary>
        /// Values are URL-encoded but keys are not. Example: {a:"x y", b:"1"} becomes
        /// "a=x+y&amp;b=1". An empty dictionary gives an empty array.
        /// </summary>
        private static byte[] GetPostData(Dictionary<string, string> postData)
        {
            StringBuilder data = new StringBuilder();

            foreach (KeyValuePair<string, string> keyValue in postData)
            {
                data.AppendFormat("{0}={1}&", keyValue.Key, HttpUtility.UrlEncode(keyValue.Value));
            }

            if (data.Length > 0)
                data.Remove(data.Length - 1, 1); // Removes the last &

            return Encoding.ASCII.GetBytes(data.ToString());
        }
        #endregion

        #region Encoding
        private static char[] HexChars = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };

        /// <summary>
        /// Writes two lowercase hex digits per byte, high nibble first. Example: {0x0F, 0xA0}
        /// becomes "0fa0".
        /// </summary>
        public static string ByteToHexString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(2 * bytes.Length);
            for (int i = 0; i < bytes.Length; ++i)
            {
                int b = bytes[i] & 0xFF;
                sb.Append(HexChars[b >> 4]);
                sb.Append(HexChars[b & 0xF]);
            }
            return sb.ToString();
        }
        #endregion
    }
}
