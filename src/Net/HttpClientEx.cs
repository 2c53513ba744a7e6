/*
 * Wraps HttpWebRequest for GET and POST calls that share one optional cookie container per
 * instance, decode compressed bodies on demand and follow redirects by hand. GetResponse and
 * PostResponse build each request through GetNewRequest, which sets browser-like headers and turns
 * automatic redirects off, then walk Location headers until a non-redirect answer arrives. A
 * static counter shared by all instances throttles in-flight calls against a limit read once from
 * setting.ini. Callers own the returned response and, through ExtractResponse, its decoded stream.
 */
using System;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Reflection;
using System.Collections;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Velnefen.IO;
using System.Threading;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Velnefen.Net
{
    public class HttpClientEx
    {
        /// <summary>
        /// Default Connecting time : 20 min
        /// </summary>
        public const int timeout = 1200000;
        private CookieContainer _cookie;
        /// <summary>
        /// Guards request_cnt; the counter and limit are static, so the throttle spans every
        /// instance in the process.
        /// </summary>
        static object lock_request_cnt;
        /// <summary>
        /// Poll interval in milliseconds while waiting for the in-flight count to drop; 30000 means
        /// a blocked caller rechecks every 30 seconds.
        /// </summary>
        static int _milisec = 30000;
        static int request_cnt;
        internal static int request_cnt_max = 64;
        static Ini _setting;

        static HttpClientEx()
        {
            lock_request_cnt = new object();
            // Reads the limit once per process, from a path relative to the working directory. If
            // the HttpRequest/Max value parses as an integer it replaces the default 64; otherwise
            // 64 stays.
            _setting = new Ini("./setting.ini", false);
            int tv;
            if (Int32.TryParse(_setting["HttpRequest", "Max"], out tv))
                request_cnt_max = tv; 
        }

        public HttpClientEx()
        {
        }

        public HttpClientEx(string url)
        {
            // Issues one GET at construction and disposes the response at once; with the overload
            // taking a container, cookies set by the server along the redirect chain are left in
            // it.
            using (var res = GetResponse(url))
            { }
        }
        public HttpClientEx(string url, CookieContainer cc)
        {
            _cookie = cc;
            using (var res = GetResponse(url))
            { }
        }

        private Uri lastUri;
        private HttpWebRequest GetNewRequest(string targetUrl)
        {
            HttpWebRequest myReq = null;
            // The Uri is built outside the try, so a malformed or null address throws to the
            // caller, while failures while configuring the request are swallowed and yield null.
            var uri = new Uri(targetUrl);
            try
            {
                myReq = WebRequest.Create(uri) as HttpWebRequest;
                myReq.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.64 Safari/537.31";
                myReq.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                myReq.Headers.Add("Accept-Language", "ja,zh-CN;q=0.8,zh;q=0.6");
                myReq.Headers.Add("Accept-Charset", "Shift_JIS,utf-8;q=0.7,*;q=0.3");
                myReq.Headers.Add("Accept-Encoding", "gzip,deflate,sdch");
                myReq.Timeout = timeout;
                myReq.KeepAlive = true;
                // Redirects are followed by GetResponse and PostResponse so that each hop can
                // reuse the cookie container.
                myReq.AllowAutoRedirect = false;
                if (_cookie != null)
                    myReq.CookieContainer = _cookie;
            }
            catch
            {
            }
            finally
            {
                // lastUri tracks the address of the newest request built by this instance.
                if (myReq != null)
                    lastUri = myReq.RequestUri;
            }
            return myReq;
        }

        public Stream ExtractResponse(HttpWebResponse webResponse, int readTimeOut)
        {
            Stream resultStream;
            // Chooses the decoder from the Content-Encoding header case-insensitively; for example
            // "gzip" becomes GZIP and gets a GZipStream. Any other value, including an empty one,
            // returns the raw stream, which is the only case where readTimeOut is applied.
            switch (webResponse.ContentEncoding.ToUpperInvariant())
            {
                case "GZIP":
                    resultStream = new GZipStream(webResponse.GetResponseStream(), CompressionMode.Decompress);
                    break;
                case "DEFLATE":
                    resultStream = new DeflateStream(webResponse.GetResponseStream(), CompressionMode.Decompress);
                    break;
                default:
                    resultStream = webResponse.GetResponseStream();
                    resultStream.ReadTimeout = readTimeOut;
                    break;
            }

            // Disposing the returned wrapper also closes the response stream beneath it.
            return resultStream;
        }

        public HttpWebResponse GetResponse(string url, List<string> headers=null, string referer = null, string accept = null)
        {
            int retry_cnt = 1;
            HttpWebResponse response = null;
            // Waits while more than request_cnt_max calls are in flight; a caller passes when the
            // count is at most the limit, so with the default 64 up to 65 calls can run at once.
            while (request_cnt > request_cnt_max)
                Thread.Sleep(_milisec);

            lock (lock_request_cnt)
                request_cnt++;

            // The finally below undoes the increment on every exit, including exceptions no catch
            // here handles, such as a malformed address.
            try
            {
                do
                {
                    // Starts as OK so that success, a failure with no response and any error
                    // status other than 503 all leave the loop after one attempt.
                    HttpStatusCode hsCode = HttpStatusCode.OK;
                    HttpWebRequest req = null;
                    try
                    {
                        req = GetNewRequest(url);

                        if (headers!=null)
                        {
                            // Each entry must be a single "Name: value" string, the form
                            // WebHeaderCollection.Add(string) parses.
                            foreach (var h in headers)
                                req.Headers.Add(h);
                        }

                        if (referer != null)
                            req.Referer = referer;
                        if (accept != null)
                            req.Accept = accept;

                        response = req.GetResponse() as HttpWebResponse;

                        // Redirects are followed by hand because GetNewRequest turns off
                        // AllowAutoRedirect; each hop gets a fresh request carrying the same
                        // cookie container, so cookies set during the redirect are kept. A relative
                        // Location is taken against the address of the request it answers.
                        while ((response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.MovedPermanently ||
                               response.StatusCode == HttpStatusCode.SeeOther || response.StatusCode == HttpStatusCode.TemporaryRedirect) &&
                               response.Headers["Location"] != null)
                        {
                            response.Close();
                            req = GetNewRequest(new Uri(req.RequestUri, response.Headers["Location"]).AbsoluteUri);

                            if (req == null)
                            {
                                response = null;
                                break;
                            }
                            response = req.GetResponse() as HttpWebResponse;
                        }

                    }
                    catch (WebException ex)
                    {
                        // A failed hop would leave the earlier, already closed response here. The
                        // error response is closed so that its keep-alive connection is released.
                        response = null;
                        var errorResponse = ex.Response as HttpWebResponse;
                        if (errorResponse != null)
                        {
                            hsCode = errorResponse.StatusCode;
                            errorResponse.Close();
                        }
                    }

                    // Only 503 Service Unavailable is retried. retry_cnt starts at 1 and the loop
                    // runs while it is at most 100, so a server that keeps answering 503 gets 100
                    // attempts with a one-second pause after each, and the method then returns
                    // null.
                    if (hsCode != HttpStatusCode.ServiceUnavailable)
                        break;

                    Thread.Sleep(1000);
                    retry_cnt++;
                } while (retry_cnt <= 100);
            }
            catch (WebException)
            {
            }
            finally
            {
                lock (lock_request_cnt)
                    request_cnt--;

            }

            // Null when every attempt failed or a redirect request could not be built; otherwise
            // the final non-redirect response, which the caller must close.
            return response;
        }

        public HttpWebResponse PostResponse(string url, BinaryReader postValue, string contentType, List<string> headers = null, string referer = null, string accept = null)
        {
            HttpWebRequest req = null;
            HttpWebResponse response = null;


            // Same shared throttle as GetResponse.
            while (request_cnt > request_cnt_max)
                Thread.Sleep(_milisec);

            lock (lock_request_cnt)
                request_cnt++;

            try
            {
                req = GetNewRequest(url);

                req.Method = "POST";

                // Sends the body straight away instead of waiting for a 100 Continue reply; the
                // setting sits on the ServicePoint, so it also applies to later requests to the
                // same host.
                req.ServicePoint.Expect100Continue = false;

                if(headers != null)
                    foreach (var h in headers)
                        req.Headers.Add(h);

                if (referer != null)
                    req.Referer = referer;
                if (accept != null)
                    req.Accept = accept;

                if (contentType != null)
                    req.ContentType = contentType;
                else
                    req.ContentType = "application/x-www-form-urlencoded;";

                // The whole stream length is read from the reader's current position, so the base
                // stream must support Length and normally be positioned at its start;
                // ContentLength then matches exactly the bytes written.
                byte[] bytes = postValue.ReadBytes((int)postValue.BaseStream.Length);
                req.ContentLength = bytes.Length;
                req.GetRequestStream().Write(bytes, 0, bytes.Length);

                response = req.GetResponse() as HttpWebResponse;

                while ((!req.AllowAutoRedirect && response.StatusCode == HttpStatusCode.Found || response.StatusCode == HttpStatusCode.MovedPermanently) &&
                       response.Headers["Location"] != null)
                {
                    response.Close();
                    // Each hop is built by GetNewRequest, whose method is GET, so the body is not
                    // resent after a redirect.
                    req = GetNewRequest(new Uri(req.RequestUri, response.Headers["Location"]).AbsoluteUri);

                    if (req == null)
                    {
                        response = null;
                        break;
                    }
                    response = req.GetResponse() as HttpWebResponse;
                }

                // Keeps the raw Set-Cookie header of the final response only, exposed through
                // LastSetCookie; cookies from earlier hops go to the container when one is set.
                _lastSetCookie = response.Headers["Set-Cookie"];
            }
            catch (Exception ex)
            {
                // Null on any failure; an error status's response is closed to release its connection.
                response = null;
                if (ex is WebException && ((WebException)ex).Response != null)
                    ((WebException)ex).Response.Close();
            }
            finally
            {
                if (req != null)
                    lastUri = req.RequestUri;
                lock (lock_request_cnt)
                    request_cnt--;
            }

            return response;
        }

        private string _lastSetCookie = string.Empty;
        public string LastSetCookie { get { return _lastSetCookie; } }
        /// <summary>
        /// Uses a plain WebRequest with framework defaults, so it ignores this class's headers,
        /// cookies and manual redirects. An error status such as 404 is returned like a success; a
        /// failure with no response at all, such as an unreachable host, is rethrown.
        /// </summary>
        public static HttpStatusCode GetStatusCode(string url)
        {
            var req = WebRequest.Create(url) as HttpWebRequest;
            HttpWebResponse resp = null;
            HttpStatusCode rtn;
            try
            {
                resp = req.GetResponse() as HttpWebResponse;
                rtn = resp.StatusCode;
            }
            catch(WebException ex)
            {
                resp = ex.Response as HttpWebResponse;
                if(resp != null)
                    rtn = resp.StatusCode;
                else 
                    throw;
            }
            finally
            {
                if (resp != null)
                    resp.Close();
            }

            // Writes the status to the trace listeners with the address as the category.
            Trace.WriteLine(rtn,url + "   [Check result of accessibility]");
            return rtn;
        }
        
        public CookieContainer Cookies
        {
            // Null when the instance was built without a container, in which case no cookies are
            // kept between calls.
            get { return _cookie; }
        }


        public string CookieValue(string name, string path)
        {
            if (_cookie == null)
                return String.Empty;

            // Reads the container's non-public domain table by reflection to enumerate the domains
            // it holds, since the public API only returns cookies for a given Uri; the cast
            // assumes that field is a Hashtable.
            Hashtable table = (Hashtable)_cookie.GetType().InvokeMember("m_domainTable", BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance, null, _cookie, new object[] { });

            foreach (object domainKey in table.Keys)
            {
                string tableKey = (string)domainKey;
                if (tableKey[0] == '.')
                    tableKey = tableKey.Substring(1);
                foreach (Cookie c in _cookie.GetCookies(new Uri(String.Format("http://{0}/", tableKey))))
                {
                    // The match compares the path argument with the raw table key, leading dot
                    // included, and the cookie name exactly, returning the first hit.
                    if (path.Equals(domainKey as string) && c.Name.Equals(name))
                        return c.Value;
                }
            }

            return String.Empty;
        }

        public void PrintCookies()
        {
            if (_cookie == null)
                return;

            Hashtable table = (Hashtable)_cookie.GetType().InvokeMember("m_domainTable", BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance, null, _cookie, new object[] { });
            foreach (object domainKey in table.Keys)
            {
                
                string tableKey = (string)domainKey;
                if(tableKey[0] == '.')
                    tableKey = tableKey.Substring(1);
                foreach (Cookie cook in _cookie.GetCookies(new Uri(String.Format("http://{0}/", tableKey))))
                {
                }

            }
        }


        public void AddCookie(Cookie cookie)
        {
            if (_cookie == null)
                return;

            try
            {
                // Every added cookie gets an expiry of one day from local now, overriding any
                // expiry it carried.
                cookie.Expires = DateTime.Now.AddDays(1);
                // Any exception, such as a cookie without a domain, is swallowed, so the cookie is
                // simply not added.
                _cookie.Add(cookie);
            }
            catch (Exception)
            {
            }

        }

        public void AddCookie(Cookie cookie, Uri uri)
        {
            if (_cookie == null)
                return;

            try
            {
                cookie.Expires = DateTime.Now.AddDays(1);
                // The Uri supplies the domain the cookie is checked against; failures are
                // swallowed as in the other overload.
                _cookie.Add(uri, cookie);
            }
            catch (Exception)
            {
            }

        }

    }

}
