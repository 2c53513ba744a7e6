/*
 * Checks the static helpers of HtmlDoc on fixed input. They decode entities and form-encode text,
 * pick a child node by tag and attribute, pull a number out of price text, and format a price for
 * the site address it belongs to.
 */
using Velnefen.Net;
using Velnefen.Search.HtmlParser;
using HtmlAgilityPack;
using HtmlDocument = Velnefen.Search.HtmlParser.HtmlDocument;
using Xunit;

namespace Velnefen.Tests
{
    public class HtmlDocStaticTests
    {
        [Fact]
        public void DecodeAndEncode()
        {
            Assert.Equal("a & b <c>", HtmlDoc.Decode("a &amp; b &lt;c&gt;"));
            Assert.Equal("a+b%26c", HtmlDoc.Encode("a b&c"));
            Assert.Equal("é", "&eacute;".Decode());
        }

        [Fact]
        public void GetInnerTakesAChildByTagAndAttribute()
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml("<body><div id='a'>A</div><div id='b'><div id='c'>C</div></div></body>");
            HtmlNode body = doc.DocumentNode.SelectSingleNode("//body");
            // GetInner is used twice: the first call finds div b under body, and the second finds
            // div c inside b.
            Assert.Equal("C", HtmlDoc.GetInner(HtmlDoc.GetInner(body, "div", "id", "b"), "div", "id", "c").InnerText);
            // An empty attribute name with a null value matches the first div, whatever its
            // attributes.
            Assert.Equal("A", HtmlDoc.GetInner(body, "div", "", null).InnerText);
            // div c sits one level deeper, inside b, so a lookup from body gives null for it.
            Assert.Null(HtmlDoc.GetInner(body, "div", "id", "c"));
            Assert.Null(HtmlDoc.GetInner(null, "div", "id", "a"));
        }

        [Fact]
        public void ScrapeValueAndFormatPrice()
        {
            // Currency signs, spaces, commas and trailing text are dropped: "$1,234.50" gives
            // "1234.50".
            Assert.Equal("1234.50", HtmlDoc.ScrapeValue("$1,234.50"));
            Assert.Equal("980", HtmlDoc.ScrapeValue("￥ 980 (税込)"));
            Assert.Equal("￥ 1,980", HtmlDoc.FormatPrice("1980", "http://www.amazon.co.jp"));
            Assert.Equal("$ 12.50", HtmlDoc.FormatPrice("12.5", "http://www.amazon.com"));
        }
    }
}
