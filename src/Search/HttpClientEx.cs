/*
 * Wraps HttpWebRequest for GET and POST calls that share browser-like headers, follow redirects by
 * hand and can use a CookieContainer. GetNewRequest builds every request that GetResponse and
 * PostResponse send. Both methods pass through one throttle for the whole process: a static
 * counter, guarded by lock_request_cnt, makes callers sleep while more than request_cnt_max
 * requests are in flight. Each call lowers the counter in finally on every exit. The static
 * constructor can change that limit from setting.ini before first use. The cookie helpers only act
 * when a container was passed to the constructor, and GetStatusCode is a separate static probe
 * that skips the throttle.
 */
using System;
using System.Net;
using System.IO.Compression;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Reflection;
using System.Web;
using System.Collections.Generic;
using Velnefen.IO;

namespace Velnefen.Search
{
    /// <summary>
    /// HTTPプロトコルでファイルをアップロードアダウンロードするクラスです。
    /// </summary>
    public class HttpClientEx
    {
        #region フィールドreadonly
        /// <summary>
        /// Null unless the two-argument constructor supplies a container. While it is null,
        /// requests carry no container, so cookies are neither sent nor kept, and the cookie
        /// helpers return empty or do nothing.
        /// </summary>
        private CookieContainer _cookie = null;
        /// <summary>
        /// Set only by PostResponse, from the final response's Set-Cookie header. It is null when
        /// that header is absent.
        /// </summary>
        private string _lastSetCookie = string.Empty;
        /// <summary>
        /// Address of the last request built by GetNewRequest. PostResponse's finally block also
        /// refreshes it.
        /// </summary>
        private Uri lastUri;
        #endregion

        /// <summary>
        /// Timeout in milliseconds, given to every request that GetNewRequest builds.
        /// </summary>
        public const int timeout = 1200000;

        private static object lock_request_cnt = new object();
        /// <summary>
        /// Pause in milliseconds between checks of the in-flight count; 30000 is 30 seconds per
        /// wait.
        /// </summary>
        private static int _milisec = 30000;
        /// <summary>
        /// Number of GetResponse and PostResponse calls that are past the wait, across all
        /// instances. It changes only under lock_request_cnt.
        /// </summary>
        private static int request_cnt = 0;
        /// <summary>
        /// A caller waits only while the count is above this limit. With 64, a caller goes ahead at
        /// any count from 0 to 64, so up to 65 requests can be in flight at once.
        /// </summary>
        private static int request_cnt_max = 64;

        private static Ini _setting = null;

        /// <summary>
        /// HttpClientEx クラスの新しいインスタンスを初期化します。
        /// </summary>
        static HttpClientEx()
        {
            _setting = new Ini("./setting.ini", false);

            int cnt;
            // A value that does not parse as an int, including a missing one, keeps the default of
            // 64. A parsed value is used as is: for example, 0 makes callers wait whenever any
            // request is in flight, so requests run one at a time.
            if (int.TryParse(_setting[ "HttpRequest" ,"Max" ], out cnt))
            {
                request_cnt_max =  cnt;
            }

        }

        /// <summary>
        /// 対象urlからCookieを取得する Http操作実体を作成するコンストラクタです。
        /// </summary>
        /// <param name="url">HTTP url</param>
        public HttpClientEx(string url)
        {
            // The response is disposed at once, so the GET runs only for its side effects; using
            // also accepts the null that GetResponse returns on failure. No container is set on
            // this path, so cookies from this response are not kept.
            using (GetResponse(url,null,null,null))
            {
            }
        }
        /// <summary>
        /// 対象urlからCookieを取得する Http操作実体を作成するコンストラクタです。
        /// </summary>
        /// <param name="url">HTTP url</param>
        /// <param name="cc">cookie</param>
        public HttpClientEx(string url , CookieContainer cc )
        {
            _cookie = cc;
            // The container is assigned before the request so that it receives the cookies set by
            // url and by every redirect hop, since each hop is built through GetNewRequest.
            using (GetResponse(url, null, null, null))
            {
            }
        }

        // 新しいクエストを作成
        private HttpWebRequest GetNewRequest(string targetUrl)
        {
            HttpWebRequest req = null;
            // Built outside the try, so a malformed url throws UriFormatException to the caller
            // instead of producing null.
            Uri remoteUri = new Uri(targetUrl);
            try
            {
                // If Create throws, or the result is not an HttpWebRequest, the catch swallows the
                // exception and null is returned. The redirect loops check for that null.
                req = (HttpWebRequest)WebRequest.Create(remoteUri);
                req.UserAgent = @"Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.64 Safari/537.31";
                req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                req.Headers.Add("Accept-Language", "ja,zh-CN;q=0.8,zh;q=0.6");
                req.Headers.Add("Accept-Charset", "Shift_JIS,utf-8;q=0.7,*;q=0.3");
                // AutomaticDecompression is left unset, so compressed bodies arrive encoded;
                // ExtractResponse decodes them from Content-Encoding.
                req.Headers.Add("Accept-Encoding", @"gzip,deflate,sdch");

                req.Timeout = HttpClientEx.timeout;        // 1200 秒タイムアウト
                req.KeepAlive = true;
                // Redirects are left to GetResponse and PostResponse. They build each hop again
                // here, so the headers and the cookie container are applied to it.
                req.AllowAutoRedirect = false;
                if (_cookie != null)
                {
                    req.CookieContainer = _cookie;
                }

            }catch(Exception e)
            {
                e.ToString();
            }
            finally
            {
                // lastUri is updated whenever a request object exists, even if a later setter
                // threw.
                if (req != null)
                    this.lastUri = req.RequestUri;
            }
            return req;
        }

        // 新しい応答を処理
        public Stream ExtractResponse(HttpWebResponse webResponse, int readTimeOut)
        {
            Stream strm;
            // The header is upper-cased before matching, so "gzip" and "Gzip" both select
            // GZipStream, and an empty Content-Encoding falls to the raw stream. ReadTimeout is
            // set only on the raw branch. The caller owns the returned stream, and disposing a
            // decompressing wrapper also disposes the response stream inside it.
            switch (webResponse.ContentEncoding.ToUpperInvariant())
            {
                case "GZIP":
                    strm = new GZipStream(webResponse.GetResponseStream(), CompressionMode.Decompress);
                    break;
                case "DEFLATE":
                    strm = new DeflateStream(webResponse.GetResponseStream(), CompressionMode.Decompress);
                    break;
                default:
                    strm = webResponse.GetResponseStream();
                    strm.ReadTimeout = readTimeOut;
                    break;
            }
            return strm;
        }

        /// <summary>
        /// HTTP Get を実行して返されたHTTP応答を取得します。
        /// </summary>
        /// <param name="url">リクエストアドレス</param>
        /// <returns>(リクエストの)HTTP応答</returns>
        public HttpWebResponse GetResponse(string url
            , List<string> headers = null
            , string referer = null
            , string accept = null
            )
        {
            // Counts attempts. The loop runs while the count is at most 100 and adds one per 503,
            // so there are at most 100 attempts.
            int retryCount = 1;
            HttpWebResponse resp = null;

            // Waits in _milisec steps while the shared count is above request_cnt_max. The slot
            // taken below is released in finally on every exit.
            while (request_cnt > request_cnt_max)
            {
                System.Threading.Thread.Sleep(_milisec);
            }
            lock (HttpClientEx.lock_request_cnt)
            {
                request_cnt++;
            }

            try
            {
                do
                {
                    // Stays OK unless a WebException carries an HTTP response. So success,
                    // failures with no response, and error statuses other than 503 all leave the
                    // loop.
                    HttpStatusCode StatusCode = HttpStatusCode.OK;
                    HttpWebRequest req = null;
                    // 要求を作成
                    try
                    {
                        req = this.GetNewRequest(url);
                        if (headers != null)
                        {
                            foreach (string header in headers)
                            {
                                req.Headers.Add(header);
                            }
                        }
                        if (referer != null)
                            req.Referer = referer;

                        if (accept != null)
                            req.Accept = accept;

                        // Status codes of 400 and above throw WebException. Redirects come back as
                        // ordinary responses because auto-redirect is off.
                        resp = (HttpWebResponse)req.GetResponse();

                        // Follows 302, 301, 303 and 307 while a Location header is present; a
                        // redirect without Location is returned as is. Every hop is a GET, because
                        // the new request keeps the default method.
                        while ((resp.StatusCode == HttpStatusCode.Found
                            || resp.StatusCode == HttpStatusCode.MovedPermanently
                            || resp.StatusCode == HttpStatusCode.SeeOther
                            || resp.StatusCode == HttpStatusCode.TemporaryRedirect)
                            && resp.Headers["Location"] != null)
                        {
                            resp.Close(); // 解除
                            // Each hop follows Location, taken against the address it answers, with
                            // a new request. Caller headers, referer and accept are not reapplied to hops.
                            req = this.GetNewRequest(new Uri(req.RequestUri, resp.Headers["Location"]).AbsoluteUri);
                            // Null means creating the hop's request failed, and the call then ends
                            // with no response.
                            if (req == null)
                            {
                                resp = null;
                                break;
                            }
                            resp = (HttpWebResponse)req.GetResponse();
                        }
                    }
                    catch (WebException we)
                    {
                        // Error statuses arrive as a WebException. Only the status code is kept
                        // for the retry test; the error response is closed to release its
                        // connection, and resp, which a failed hop leaves closed, is cleared.
                        resp = null;
                        HttpWebResponse errorResponse = we.Response as HttpWebResponse;
                        if (errorResponse != null)
                        {
                            StatusCode = errorResponse.StatusCode;
                            errorResponse.Close();
                        }
                    }

                    // 503
                    if (StatusCode != HttpStatusCode.ServiceUnavailable)
                        break;

                    // Only 503 Service Unavailable gets here; any other outcome has already left
                    // the loop. The pause is a fixed one second and also runs after the 100th
                    // attempt.
                    System.Threading.Thread.Sleep(1000);

                    if(resp != null)
                        resp.Close();

                    retryCount++;

                } while ( retryCount <= 100);

            }
            catch (WebException)
            {
            }
            finally {
                // Runs on every exit. Exceptions other than WebException, such as
                // UriFormatException for a bad url or redirect target, reach the caller after the
                // slot is released.
                lock (HttpClientEx.lock_request_cnt)
                {
                    request_cnt--;
                }
            }
            // Null when the request failed or all 100 attempts answered 503. Otherwise the caller
            // must close the response.
            return resp;
        }

        /// <summary>
        /// HTTP Post を実行して返されたHTTP応答を取得します。
        /// </summary>
        /// <param name="url">リクエストアドレス</param>
        /// <param name="postValue">送信するデータ</param>
        /// <returns>(リクエストの)HTTP応答</returns>
        public HttpWebResponse PostResponse(string url, BinaryReader postValue, string contentType
            , List<string> headers = null
            , string referer = null
            , string accept = null
            )
        {
            HttpWebRequest req = null;
            HttpWebResponse resp = null;

            while (request_cnt > request_cnt_max)
            {
                System.Threading.Thread.Sleep(_milisec);
            }
            lock (HttpClientEx.lock_request_cnt)
            {
                request_cnt++;
            }

            try
            {
                // A malformed url throws here and lands in the catch below, so PostResponse
                // returns null instead of throwing.
                req = this.GetNewRequest(url);
                // 要求をPostにする
                req.Method = "POST";
                // Turns off the Expect: 100-continue handshake, so the body follows the headers
                // without waiting. The setting lives on the ServicePoint, which HttpWebRequest
                // shares among requests to the same host.
                req.ServicePoint.Expect100Continue = false;

                if (headers != null)
                {
                    foreach (string header in headers)
                    {
                        req.Headers.Add(header);
                    }
                }
                if (referer != null)
                    req.Referer = referer;

                if (accept != null)
                    req.Accept = accept;

                if (contentType != null)
                {
                    req.ContentType = contentType;
                }
                else
                {
                    // Used only when contentType is null; an empty string is sent as given.
                    req.ContentType = "application/x-www-form-urlencoded;";
                }

                // Reads from the reader's current position, up to the stream's full length. A
                // stream that is not at position 0 sends only its remaining bytes. BaseStream must
                // report Length.
                byte[] postArray = postValue.ReadBytes((int)postValue.BaseStream.Length);
                // ポスト長
                req.ContentLength = postArray.Length;
                // 要求ストリーム作成
                req.GetRequestStream().Write(postArray, 0, postArray.Length);
                // 応答待ち
                resp = (HttpWebResponse)req.GetResponse();
                // Postを受けて  移動したときの再要求

                for (; ((!req.AllowAutoRedirect && resp.StatusCode == HttpStatusCode.Found)
                        || resp.StatusCode == HttpStatusCode.MovedPermanently) && resp.Headers["Location"] != null; resp = (HttpWebResponse)req.GetResponse())
                {
                    // 301 and 302 are followed here by hand, since every request from GetNewRequest
                    // has AllowAutoRedirect set to false.
                    resp.Close();
                    // The new request is a GET without the body, headers, referer or accept of the
                    // first POST. The loop's increment step sends it.
                    req = this.GetNewRequest(new Uri(req.RequestUri, resp.Headers["Location"]).AbsoluteUri);
                    if (req == null)
                    {
                        resp = null;
                        break;
                    }
                }
                // Taken from the final response only. A Set-Cookie on a redirect hop is not
                // recorded here, though a container, when set, still stores it.
                this._lastSetCookie = resp.Headers["Set-Cookie"];
            }
            catch (Exception e)
            {
                // A step that threw leaves no response; an error status's response is closed to
                // release its connection.
                resp = null;
                if (e is WebException && ((WebException)e).Response != null)
                    ((WebException)e).Response.Close();
            }
            finally
            {
                // lastUri ends as the address of the last hop built, even when the call failed.
                if (req != null)
                    this.lastUri = req.RequestUri;
                lock (HttpClientEx.lock_request_cnt)
                {
                    request_cnt--;
                }
            }
            // Null on any failure. Otherwise the caller must close the response.
            return resp;
        }



        // Http応答で返されお最後のCookieを取得
        public string LastSetCookie
        {
            get { return this._lastSetCookie; }
        }



        // ステータスコードチェック機能
        /// <summary>
        /// 対象urlのHTTPレスポンスのステータスコードを返す
        /// </summary>
        /// <param name="url">HTTP url</param>
        /// <returns>ステータスコード</returns>
        public static HttpStatusCode GetStatusCode(string url)
        {
            // A plain request: it skips the throttle, the cookie container and the custom headers.
            // AllowAutoRedirect keeps its default, so the library follows redirects and the final
            // status is reported.
            HttpWebRequest wReqest = (HttpWebRequest)WebRequest.Create(url);
            HttpWebResponse wRes = null;
            HttpStatusCode result = HttpStatusCode.OK;
            try
            {
                wRes = (HttpWebResponse)wReqest.GetResponse();
                result = wRes.StatusCode;
            }
            catch (WebException webExp)
            {
                // An error status arrives inside the WebException's Response. When there is no
                // response, for example on a name-resolution, connection or timeout failure, the
                // exception is rethrown.
                wRes = (HttpWebResponse)webExp.Response;
                if (wRes != null)
                {
                    result = wRes.StatusCode;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (wRes != null)
                {
                    wRes.Close();
                }
            }
            // The trace category is the url plus a fixed label, and the message is the status
            // name.
            System.Diagnostics.Trace.WriteLine(result.ToString(), url + "   [Check result of accessibility]");
            return result;
        }

        public CookieContainer Cookies
        {
            get { return _cookie; }
        }

        /// <summary>
        /// クッキー取得
        /// </summary>
        /// <param name="name">名前</param>
        /// <param name="path">ルート</param>
        /// <returns>値</returns>
        public string CookieValue( string name ,string path)
        {
            string notFound = string.Empty;
            if(_cookie == null) return notFound;

            // Reads the container's non-public instance field m_domainTable by reflection, as a
            // Hashtable whose keys are used as host names below.
            Hashtable table = (Hashtable)Cookies.GetType().InvokeMember("m_domainTable",
                              BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance,
                              null, Cookies, new object[] { });

            foreach (object pathListKey in table.Keys)
            {
                string strKey = (string)pathListKey;
                if (strKey[0] == '.')
                {
                    strKey = strKey.Substring(1);
                }
                
                // Only cookies the container returns for the root address of that host are
                // checked.
                foreach (Cookie c in Cookies.GetCookies(new Uri(string.Format("http://{0}/", strKey))))
                {
                    if ((path.Equals(pathListKey as string) && c.Name.Equals(name)))
                    {
                        // The first cookie whose name matches wins, and its stored value is
                        // returned.
                        return c.Value;
                    }
                }
            }
            // Empty string both when there is no container and when nothing matched.
            return notFound;
        }

        public void PrintCookies()
        {
            if (_cookie == null) return;

            // Same enumeration as CookieValue, but every cookie returned for each key is written
            // with Debug.WriteLine, which is compiled in only when DEBUG is defined.
            Hashtable table = (Hashtable)Cookies.GetType().InvokeMember("m_domainTable",
                              BindingFlags.NonPublic | BindingFlags.GetField | BindingFlags.Instance,
                              null, Cookies, new object[] { });

            foreach (object pathListKey in table.Keys)
            {
                string strKey = (string)pathListKey;
                if (strKey[0] == '.')
                {
                    strKey = strKey.Substring(1);
                }
                foreach (Cookie c in Cookies.GetCookies(new Uri(string.Format("http://{0}/", strKey))))
                {
                    Debug.WriteLine(c);
                }
            }
        }

        /// <summary>
        /// クッキー付加
        /// </summary>
        /// <param name="cookie"></param>
        public void AddCookie(Cookie cookie)
        {
            if(_cookie != null)
            try
            {
                // Replaces the cookie's Expires with one day from now on the local clock. The
                // caller's Cookie object is changed too.
                cookie.Expires = DateTime.Now.AddDays(1);
                // This overload takes the domain from the cookie itself. Any exception is
                // swallowed, so a rejected cookie is dropped without notice.
                _cookie.Add(cookie);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// クッキー付加
        /// </summary>
        /// <param name="cookie"></param>
        /// <param name="uri"></param>
        public void AddCookie(Cookie cookie, Uri uri)
        {
            if (_cookie != null)
            try
            {
                cookie.Expires = DateTime.Now.AddDays(1);
                // Here uri places a cookie that lacks its own domain; failures are swallowed in
                // the same way.
                _cookie.Add(uri, cookie);
            }
            catch (Exception)
            {
            }
        }
    }
}
