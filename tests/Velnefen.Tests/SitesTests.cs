using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Velnefen.Net;
using Xunit;
using HtmlDocument = Velnefen.Search.HtmlParser.HtmlDocument;

namespace Velnefen.Tests
{
    /// <summary>
    /// HtmlDoc and both HttpClientEx classes against www.example.com of the site stand-in.
    /// </summary>
    public class SitesTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, but Sites.Use starts the server only on its
        /// first call and just returns on later ones.
        /// </summary>
        public SitesTests()
        {
            Sites.Use();
        }

        private static string Title(HtmlDocument doc)
        {
            return doc.DocumentNode.SelectSingleNode("//title").InnerText;
        }

        [Fact]
        public void GetReadsPagesInTheirCharsets()
        {
            HtmlDoc doc = new HtmlDoc();
            Assert.Equal("Example page", Title(doc.Get("http://www.example.com/page.html", "UTF-8")));
            Assert.Contains("日本語", doc.Get("http://www.example.com/sjis.html", "Shift-JIS").DocumentNode.InnerText);
            // The same Shift-JIS page is read through GetAutoEncodingOff, with the charset name
            // written in upper case and an empty third argument.
            Assert.Contains("日本語", doc.GetAutoEncodingOff("http://www.example.com/sjis.html", "SHIFT-JIS", "").DocumentNode.InnerText);
            Assert.Null(doc.Get("http://www.example.com/missing.html", "UTF-8"));
        }

        [Fact]
        public void GetFollowsARedirectAndGivesBackTheFinalUrl()
        {
            string url = "http://www.example.com/old";
            // The url is passed by ref, so after the redirect from /old it holds the address of
            // the page that was finally read.
            HtmlDocument page = new HtmlDoc().Get(ref url, "UTF-8");
            Assert.Equal("Example page", Title(page));
            Assert.Equal("http://www.example.com/page.html", url);
        }

        [Fact]
        public void PostsReachTheSite()
        {
            HtmlDoc doc = new HtmlDoc();
            string url = "http://www.example.com/post";
            // Post4Html takes the url by ref plus a referrer page, and the next call reuses that
            // url.
            Assert.Equal("Posted", Title(doc.Post4Html(ref url, "http://www.example.com/page.html", "name=x", "UTF-8")));
            Assert.Equal("Posted", Title(doc.GetByPost(url, "", "a=1&name=y", "UTF-8", true)));
            // A body without a name field makes GetByPost answer null.
            Assert.Null(doc.GetByPost(url, "", "other=1"));
        }

        [Fact]
        public void GetRelativeXmlJavascriptImageAndDownload()
        {
            HtmlDoc doc = new HtmlDoc();
            // GetRelative resolves "/second.html" against the page fetched last, so this Get must
            // run before it.
            doc.Get("http://www.example.com/page.html", "UTF-8");
            Assert.Equal("Second page", Title(doc.GetRelative("/second.html")));
            XmlDocument xml = doc.GetXml("http://www.example.com/data.xml", "UTF-8");
            Assert.Equal(2, xml.SelectNodes("//item").Count);
            Assert.Contains("Example page", doc.GetJavascript("http://www.example.com/script.js", "UTF-8"));
            // This overload also sends an accept value, a referrer and extra header lines.
            Assert.Contains("count", doc.GetJavascript("http://www.example.com/script.js", "*/*", "http://www.example.com/", new List<string> { "X-Requested-With: XMLHttpRequest" }));
            using (var image = doc.GetImage("http://www.example.com/img.png"))
                Assert.Equal(2, image.Width);
            string html;
            // DownloadHtml reports success as a bool and hands the page text back through the out
            // parameter.
            Assert.True(doc.DownloadHtml("http://www.example.com/page.html", "UTF-8", out html, ""));
            Assert.Contains("second.html", html);
        }

        [Fact]
        public void HttpClientExFollowsRedirectsAndPosts()
        {
            // The Velnefen.Net client takes a referrer and a cookie container, while the Search
            // client below takes only a referrer.
            var net = new Velnefen.Net.HttpClientEx("http://www.example.com/page.html", new CookieContainer());
            using (HttpWebResponse res = net.GetResponse("http://www.example.com/old"))
                Assert.Equal("http://www.example.com/page.html", res.ResponseUri.ToString());
            using (HttpWebResponse res = net.PostResponse("http://www.example.com/post", new BinaryReader(new MemoryStream(Encoding.UTF8.GetBytes("name=z"))), null))
                Assert.Equal(HttpStatusCode.OK, res.StatusCode);

            var search = new Velnefen.Search.HttpClientEx("http://www.example.com/page.html");
            using (HttpWebResponse res = search.GetResponse("http://www.example.com/old"))
                Assert.Equal("http://www.example.com/page.html", res.ResponseUri.ToString());
            using (HttpWebResponse res = search.PostResponse("http://www.example.com/post", new BinaryReader(new MemoryStream(Encoding.UTF8.GetBytes("name=z"))), null))
                Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        }

        [Fact]
        public void HttpClientExFollows303307AndRelativeRedirectsAndAnswersNullOnFailure()
        {
            var net = new Velnefen.Net.HttpClientEx();
            var search = new Velnefen.Search.HttpClientEx("http://www.example.com/page.html");
            AssertRedirects(url => net.GetResponse(url), (url, body) => net.PostResponse(url, body, null));
            AssertRedirects(url => search.GetResponse(url), (url, body) => search.PostResponse(url, body, null));
        }

        /// <summary>
        /// Both the get and post delegates may answer null, and every non-null response is disposed
        /// by its using block.
        /// </summary>
        private static void AssertRedirects(Func<string, HttpWebResponse> get, Func<string, BinaryReader, HttpWebResponse> post)
        {
            using (HttpWebResponse res = get("http://www.example.com/latest"))
                Assert.Equal("http://www.example.com/page.html", res.ResponseUri.ToString());
            using (HttpWebResponse res = get("http://www.example.com/current"))
                Assert.Equal("http://www.example.com/second.html", res.ResponseUri.ToString());
            using (HttpWebResponse res = post("http://www.example.com/comment", new BinaryReader(new MemoryStream(Encoding.UTF8.GetBytes("text=hello")))))
                Assert.Equal("http://www.example.com/second.html", res.ResponseUri.ToString());
            // A redirect to a page that is gone or off HTTP, and a post to an address written without http:// or moved off HTTP
            Assert.Null(get("http://www.example.com/retired"));
            Assert.Null(get("http://www.example.com/files"));
            Assert.Null(post("http://www.example.com/upload", new BinaryReader(new MemoryStream(Encoding.UTF8.GetBytes("text=hello")))));
            Assert.Null(post("www.example.com/comment", new BinaryReader(new MemoryStream(Encoding.UTF8.GetBytes("text=hello")))));
        }
    }
}
