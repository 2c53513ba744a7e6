using System.Collections.Generic;
using System.Linq;
using Velnefen.Search.Ikea;
using Xunit;

namespace Velnefen.Tests
{
    /// <summary>
    /// Ikea product search and product records against www.ikea.com of the site stand-in.
    /// </summary>
    public class IkeaTests
    {
        private const string Products = "http://www.ikea.com/jp/ja/catalog/products/";

        public IkeaTests()
        {
            // xUnit builds a new instance for every test, so Sites.Use runs before each one.
            Sites.Use();
        }

        private static List<IkeaRecord> Search(string keywords, List<IkeaRecord> raised)
        {
            // The event is static, so the handler is removed in finally; otherwise it would keep
            // adding records to the lists of later tests, even after Search throws.
            Ikea._IkeaEvent handler = r => raised.Add(r);
            Ikea.IkeaEventHander += handler;
            try
            {
                return Ikea.Search(keywords);
            }
            finally
            {
                Ikea.IkeaEventHander -= handler;
            }
        }

        [Fact]
        public void SearchListsTheValidProductsAndRaisesEachOnce()
        {
            List<IkeaRecord> raised = new List<IkeaRecord>();
            List<IkeaRecord> list = Search("ソファ", raised);
            // KLIPPAN has no price and is left out.
            Assert.Equal(new[] { "EKTORP\n(302.758.61)\n", "POÄNG\n(902.942.27)\n" }, list.Select(r => r.Name));
            // The event received exactly the listed records in the same order, so each kept record
            // was raised once and the left-out product was not raised.
            Assert.Equal(list, raised);
        }

        [Fact]
        public void SearchReadsASearchPageThatIsAProductPage()
        {
            List<IkeaRecord> raised = new List<IkeaRecord>();
            // This keyword lands on a page that is itself a product page, which Search reads as a
            // single record.
            List<IkeaRecord> list = Search("EKTORP 3人掛け", raised);
            Assert.Equal("￥49,990", list.Single().Price);
            Assert.Equal(list, raised);
        }

        [Fact]
        public void SearchOfAnUnknownKeywordTriesTheCatalogPath()
        {
            List<IkeaRecord> raised = new List<IkeaRecord>();
            // The record found through the catalog path is raised once.
            Assert.Equal("￥12,990", Search("ポエング", raised).Single().Price);
            Assert.Equal(1, raised.Count);
            // A catalog page that is the site's error page gives nothing.
            Assert.Empty(Search("xyz", raised));
            // The count stays at 1 because the empty search raised nothing.
            Assert.Equal(1, raised.Count);
        }

        [Fact]
        public void RecordReadsTheProductPageItsPictureAndStock()
        {
            // IkeaRecord is disposable, so each one is created in a using block.
            using (IkeaRecord record = new IkeaRecord(Products + "30275861/"))
            {
                Assert.True(record.isValid);
                Assert.Equal("EKTORP\n(302.758.61)\n", record.Name);
                Assert.Equal("￥49,990", record.Price);
                Assert.Equal("EKTORP エークトルプ 3人掛けソファ, ノールボリ ベージュ", record.Information);
                Assert.Equal(4, record.Picture.Width);
                // Each stock entry is shown as its BuCode, its available count and its probability
                // code, in the order the record holds them.
                Assert.Equal(new[] { "508 12 HIGH", "509 0 LOW" },
                    record.Stock.Select(s => s.BuCode + " " + s.AvailableStock + " " + s.InStockProbabilityCode));
            }
            // No picture and no stock answer for this part.
            using (IkeaRecord record = new IkeaRecord(Products + "90294227/"))
            {
                Assert.True(record.isValid);
                Assert.Null(record.Picture);
                Assert.Empty(record.Stock);
            }
        }

        [Fact]
        public void RecordWithoutDescriptionOrPriceOrProductPageIsInvalid()
        {
            // The first two product pages lack a description or a price, the third address is a
            // search page rather than a product page, and the fourth page does not exist.
            Assert.False(new IkeaRecord(Products + "50360311/").isValid);
            Assert.False(new IkeaRecord(Products + "70360310/").isValid);
            Assert.False(new IkeaRecord("http://www.ikea.com/jp/ja/search/?query=ソファ").isValid);
            Assert.False(new IkeaRecord(Products + "missing/").isValid);
        }
    }
}
