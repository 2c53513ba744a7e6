using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using HtmlDocument = Velnefen.Search.HtmlParser.HtmlDocument;

namespace Velnefen.Net
{
    /// <summary>
    /// Fetches pages through HttpClientEx and parses them into HTML, XML or text. Every fetch
    /// answers null on failure. One instance may be shared by parallel loops.
    /// </summary>
    public class HtmlDoc
    {
        private HttpClientEx _client;
        private bool _autoEncoding = true;
        private string _lastUrl = string.Empty;
        private string _lastEncoding = "UTF-8";

        public HtmlDoc()
        {
            _client = new HttpClientEx();
        }

        /// <summary>
        /// With autoEncoding, a charset that the site names in its answer wins over the one the
        /// caller passes.
        /// </summary>
        public HtmlDoc(bool autoEncoding)
            : this()
        {
            _autoEncoding = autoEncoding;
        }

        /// <summary>
        /// Visits url first, so that the container holds the site's first cookies.
        /// </summary>
        public HtmlDoc(string url, CookieContainer cookies)
        {
            _client = new HttpClientEx(url, cookies);
        }

        /// <summary>
        /// How many requests may be under way at once in this process.
        /// </summary>
        public static int request_cnt_max
        {
            get { return HttpClientEx.request_cnt_max; }
            set { HttpClientEx.request_cnt_max = value; }
        }

        #region Fetching

        public HtmlDocument Get(string url)
        {
            return Get(ref url, "UTF-8");
        }

        public HtmlDocument Get(string url, string enc)
        {
            return Get(ref url, enc);
        }

        /// <summary>
        /// url is given back as the address of the page after redirects.
        /// </summary>
        public HtmlDocument Get(ref string url, string enc)
        {
            string html = Read(_client.GetResponse(url), enc, _autoEncoding, ref url);
            return Parse(html, url, enc);
        }

        /// <summary>
        /// Reads the page in enc, whatever charset the site names.
        /// </summary>
        public HtmlDocument GetAutoEncodingOff(string url, string enc, string referer)
        {
            string html = Read(_client.GetResponse(url, null, referer), enc, false, ref url);
            return Parse(html, url, enc);
        }

        /// <summary>
        /// Posts body, written in enc, and gives back the answer; url becomes the answer's address.
        /// </summary>
        public HtmlDocument Post4Html(ref string url, string referer, string body, string enc)
        {
            string html = Read(Post(url, referer, body, enc, null), enc, _autoEncoding, ref url);
            return Parse(html, url, enc);
        }

        /// <summary>
        /// Posts body as Post4Html does; an ajax post says so with X-Requested-With.
        /// </summary>
        public HtmlDocument GetByPost(string url, string referer, string body, string enc = "UTF-8", bool ajax = false)
        {
            List<string> headers = ajax ? new List<string> { "X-Requested-With: XMLHttpRequest" } : null;
            string html = Read(Post(url, referer, body, enc, headers), enc, _autoEncoding, ref url);
            return Parse(html, url, enc);
        }

        /// <summary>
        /// Fetches href against the address of the last page fetched.
        /// </summary>
        public HtmlDocument GetRelative(string href)
        {
            Uri baseUri;
            if (!Uri.TryCreate(_lastUrl, UriKind.Absolute, out baseUri))
                return null;
            return Get(new Uri(baseUri, HttpUtility.HtmlDecode(href)).ToString(), _lastEncoding);
        }

        public XmlDocument GetXml(string url, string enc)
        {
            string xml = Read(_client.GetResponse(url), enc, _autoEncoding, ref url);
            if (xml == null)
                return null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                return doc;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        public string GetJavascript(string url, string enc)
        {
            return Read(_client.GetResponse(url), enc, _autoEncoding, ref url);
        }

        public string GetJavascript(string url, string accept, string referer, List<string> headers)
        {
            return Read(_client.GetResponse(url, headers, referer, accept), "UTF-8", true, ref url);
        }

        public bool DownloadHtml(string url, string enc, out string html, string referer)
        {
            html = Read(_client.GetResponse(url, null, referer.Length > 0 ? referer : null), enc, _autoEncoding, ref url);
            if (html == null)
                html = string.Empty;
            return html.Length > 0;
        }

        public Bitmap GetImage(string url)
        {
            try
            {
                using (HttpWebResponse res = _client.GetResponse(url))
                {
                    if (res == null || res.StatusCode != HttpStatusCode.OK)
                        return null;
                    MemoryStream image = new MemoryStream();
                    using (Stream stream = _client.ExtractResponse(res, HttpClientEx.timeout))
                        stream.CopyTo(image);
                    image.Position = 0;
                    return new Bitmap(image);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private HttpWebResponse Post(string url, string referer, string body, string enc, List<string> headers)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(GetEncoding(enc).GetBytes(body))))
                return _client.PostResponse(url, reader, null, headers, string.IsNullOrEmpty(referer) ? null : referer);
        }

        /// <summary>
        /// The text of an answer of 200, read in the charset the site names where auto is set and
        /// it names one, else in enc; null for any other answer. url becomes the answer's address.
        /// </summary>
        private string Read(HttpWebResponse res, string enc, bool auto, ref string url)
        {
            if (res == null)
                return null;
            try
            {
                using (res)
                {
                    if (res.StatusCode != HttpStatusCode.OK)
                        return null;
                    url = res.ResponseUri.ToString();
                    Encoding encoding = GetEncoding(enc);
                    Match charset = Regex.Match(res.ContentType ?? string.Empty, @"charset=[""']?([-\w]+)", RegexOptions.IgnoreCase);
                    if (auto && charset.Success)
                        encoding = GetEncoding(charset.Groups[1].Value);
                    using (StreamReader reader = new StreamReader(_client.ExtractResponse(res, HttpClientEx.timeout), encoding))
                        return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private HtmlDocument Parse(string html, string url, string enc)
        {
            if (html == null)
                return null;
            lock (this)
            {
                _lastUrl = url;
                _lastEncoding = enc;
            }
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);
            return doc;
        }

        /// <summary>
        /// The encoding of a name as the callers write it ("Shift-JIS", "EUC-JP", ...); UTF-8
        /// for a name that is not known.
        /// </summary>
        public static Encoding GetEncoding(string name)
        {
            string key = (name ?? string.Empty).ToUpperInvariant().Replace("_", "-");
            if (key == "SHIFT-JIS" || key == "SJIS")
                name = "shift_jis";
            try
            {
                return Encoding.GetEncoding(name);
            }
            catch (Exception)
            {
                return Encoding.UTF8;
            }
        }

        #endregion

        #region Text helpers

        /// <summary>
        /// Replaces HTML entities with the characters they stand for.
        /// </summary>
        public static string Decode(string text)
        {
            return HttpUtility.HtmlDecode(text ?? string.Empty);
        }

        /// <summary>
        /// URL-encodes text in UTF-8.
        /// </summary>
        public static string Encode(string text)
        {
            return HttpUtility.UrlEncode(text ?? string.Empty);
        }

        /// <summary>
        /// The first child element of parent of that tag whose attr equals value, or the first of
        /// that tag where attr is empty; null where there is none or parent is null.
        /// </summary>
        public static HtmlNode GetInner(HtmlNode parent, string tag, string attr, string value)
        {
            if (parent == null)
                return null;
            return parent.ChildNodes.FirstOrDefault(n => n.Name == tag
                && (string.IsNullOrEmpty(attr) || n.GetAttributeValue(attr, null) == value));
        }

        /// <summary>
        /// The number in a price text ("$1,234.50" gives "1234.50"), as int or double.Parse take
        /// it; "0" where there is none.
        /// </summary>
        public static string ScrapeValue(string price)
        {
            Match m = Regex.Match(price ?? string.Empty, @"\d[\d,]*(\.\d+)?");
            return m.Success ? m.Value.Replace(",", string.Empty) : "0";
        }

        /// <summary>
        /// The value written as a price of the site: yen without decimals for .jp, dollars,
        /// pounds or euros with two.
        /// </summary>
        public static string FormatPrice(string value, string site)
        {
            double price;
            if (!double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out price))
                return value;
            string host = new Uri(site).Host;
            if (host.EndsWith(".jp"))
                return "￥ " + price.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
            string currency = host.EndsWith(".uk") ? "£ " : (host.EndsWith(".de") || host.EndsWith(".fr") || host.EndsWith(".it") ? "EUR " : "$ ");
            return currency + price.ToString("#,0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static readonly Random _random = new Random();

        /// <summary>
        /// n random letters and digits.
        /// </summary>
        public static string GenerateSecretPass(int n)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            StringBuilder pass = new StringBuilder(n);
            lock (_random)
            {
                for (int i = 0; i < n; i++)
                    pass.Append(chars[_random.Next(chars.Length)]);
            }
            return pass.ToString();
        }

        public static HttpStatusCode GetStatusCode(string url)
        {
            return HttpClientEx.GetStatusCode(url);
        }

        #endregion
    }

    public static class StringExtension
    {
        /// <summary>
        /// HtmlDoc.Decode as a method of the string.
        /// </summary>
        public static string Decode(this string text)
        {
            return HtmlDoc.Decode(text);
        }
    }

    /// <summary>
    /// The user agent that requests name. HttpClientEx always sends one fixed agent; FixedAgent
    /// records that a site needs it so.
    /// </summary>
    public static class UserAgent
    {
        public static bool FixedAgent { get; set; }
    }
}
