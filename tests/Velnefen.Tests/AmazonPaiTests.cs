/*
 * Tests the AmazonPai engine against locally served answers, set up through Sites.Use in the
 * constructor, which xUnit runs before each test. It covers key validation, keyword and code
 * searches with their parsed fields, sales-rank lookups by different codes, scraping for an area
 * without an endpoint, and an error answer.
 */
using System.Collections.Generic;
using System.Linq;
using Velnefen.Search;
using Velnefen.Search.AmazonPai;
using Xunit;
using Record = Velnefen.Search.Record;

namespace Velnefen.Tests
{
    public class AmazonPaiTests
    {
        public AmazonPaiTests()
        {
            Sites.Use();
        }

        [Fact]
        public void IsvalidWithAnAssociatesKey()
        {
            Assert.True(new AmazonPai(Nation.UnitedStates, "AKIDEXAMPLE", "secret", "mytag-20").Isvalid());
        }

        [Fact]
        public void KeywordSearchReadsTheItems()
        {
            AmazonPai pai = new AmazonPai(Nation.UnitedStates, "AKIDEXAMPLE", "secret", "mytag-20");
            List<Record> records = pai.Do(new Condition { Keys = { "classic", "books" }, Limit = 10 });

            Assert.Equal(new[] { "0141439513", "B000SHOE01" }, records.Select(r => r.ID[Code.ASIN]));
            Record book = records[0];
            Assert.IsType<AmazonPaiRecord>(book);
            Assert.Equal("Pride and Prejudice", book.Name);
            Assert.Equal("http://www.amazon.com/Pride-Prejudice-Penguin-Classics-Austen/dp/0141439513", book.Uri);
            // ISBN and EAN are joined so that one assertion checks both of the book's codes.
            Assert.Equal("0141439513:9780141439518", book.ID[Code.ISBN] + ":" + book.ID[Code.EAN]);
            Assert.Equal("Penguin Classics", book.Brand);
            Assert.Equal("$9.00", book.Price);
            Assert.Equal("1234", book.Rank);
            Assert.Equal(new[] { "http://ecx.images-amazon.com/images/I/pride.jpg" }, book.ImageLinks);
            // The new count, lowest new price, used count and lowest used price, joined with
            // colons: 40 new from $6.50 and 120 used from $1.99.
            Assert.Equal("40:$6.50:120:$1.99", string.Join(":", book.Summary.NewNumber, book.Summary.NewLowestPrice, book.Summary.UsedNumber, book.Summary.UsedLowestPrice));
            Assert.Equal("012345678905", records[1].ID[Code.UPC]);

            // the limit counts the records taken
            Assert.Single(pai.Do(new Condition { Keys = { "classic", "books" }, Limit = 1 }));
        }

        [Fact]
        public void CodeSearchAndSalesRank()
        {
            AmazonPai pai = new AmazonPai(Nation.UnitedStates, "AKIDEXAMPLE", "secret", "mytag-20");
            // of the items the code's search answers, only the one with that code
            Record shoe = pai.Do(new Condition { ASin = "B000SHOE01", Limit = 10 }).Single();
            Assert.Equal("Trail Runner Shoe", shoe.Name);

            // SalesRank takes an ASIN here, and in the next line an EAN, 9780141439518, which
            // finds the same book's rank, 1234.
            Assert.Equal("5678", pai.SalesRank("B000SHOE01"));
            Assert.Equal("1234", pai.SalesRank("9780141439518"));
            // the book comes after a DVD without an ISBN
            Assert.Equal("1234", pai.SalesRank("0141439513"));
        }

        [Fact]
        public void AnAreaWithoutEndpointFallsBackToScraping()
        {
            // The test expects that Brazil, having no endpoint, is searched by scraping, and that
            // the scraped records still carry ASINs and names.
            AmazonPai pai = new AmazonPai(Nation.Brazil, "AKIDEXAMPLE", "secret", "mytag-20");
            List<Record> records = pai.Do(new Condition { Keys = { "tenis" }, Limit = 10 });

            Assert.Equal(new[] { "B00BR00001", "B00BR00002" }, records.Select(r => r.ID[Code.ASIN]));
            Assert.Equal("Tênis de Corrida", records[0].Name);
        }

        [Fact]
        public void AnAnswerWithErrors()
        {
            // This key's answer carries an error, so Isvalid is false and Do returns no records.
            // LastErrorMsg holds the error's code in brackets, then a colon and its message.
            AmazonPai pai = new AmazonPai(Nation.UnitedStates, "AKIDNOTASSOCIATE", "secret", "mytag-20");
            Assert.False(pai.Isvalid());
            Assert.Empty(pai.Do(new Condition { Keys = { "classic", "books" }, Limit = 10 }));
            Assert.Equal("[AWS.InvalidAssociate]:Your AKIDNOTASSOCIATE is not registered as an Amazon Associate.", pai.LastErrorMsg);
        }
    }
}
