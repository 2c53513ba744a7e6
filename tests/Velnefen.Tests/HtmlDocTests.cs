using Velnefen.Net;
using Velnefen.Search.HtmlParser;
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
        }

        [Fact]
        public void ScrapeValueTakesTheNumberOfAPrice()
        {
            Assert.Equal("1234.50", HtmlDoc.ScrapeValue("$1,234.50"));
            Assert.Equal("980", HtmlDoc.ScrapeValue("￥ 980 (税込)"));
        }
    }
}
