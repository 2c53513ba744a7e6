/*
 * Runs the Amazon scraper through its public calls for several national sites, each test building
 * a fresh Amazon for one Nation and checking the records, offers, summaries and categories it
 * reads. Searches go through TopX, Do and DoAsync. A single AmazonRecord, built from an ASIN, a
 * nation and a path or URL, is filled by GetProductDetails. Categories come from LoadCategory,
 * Category and Division, and Scrap, DoSearchAsinFromCategory and ScrapeWishList gather whole
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Velnefen.Search;
using Velnefen.Search.Amazon;
using Xunit;
using Record = Velnefen.Search.Record;

namespace Velnefen.Tests
{
    public class AmazonTests
    {
        /// <summary>
        /// Category URL of Camera &amp; Photo. It is used as a Do condition and as a scrape target,
        /// and it is also the url DepartmentsAndSubcategories expects on the Electronics
        /// subcategory, so those tests agree on one address.
        /// </summary>
        private const string Camera = "http://www.amazon.com/s/ref=sr_nr_n_0?rh=n:502394";

        /// <summary>
        /// xUnit builds a new AmazonTests for every test, so Sites.Use() runs before each test, not
        /// once for the class.
        /// </summary>
        public AmazonTests()
        {
            Sites.Use();
        }

        /// <summary>
        /// Builds a detached L1 SiteCategory with only name and url set. That is enough for
        /// Category, Scrap and DoSearchAsinFromCategory, which these tests hand categories that
        /// LoadCategory never produced. Each call makes its own XmlDocument, so categories from
        /// separate calls share no document.
        /// </summary>
        private static SiteCategory Category(string name, string url)
        {
            SiteCategory category = new SiteCategory(new XmlDocument(), "L1");
            category["name"] = name;
            category["url"] = url;
            return category;
        }

        [Fact]
        public void KeywordSearchReadsProductsAndOffers()
        {
            Amazon amazon = new Amazon(Nation.UnitedStates);
            // TopX takes a keyword list and a count; with 3 the result holds the first three
            // products.
            List<Record> records = amazon.TopX(new List<string> { "shoes" }, 3);

            // Records are told apart by ID[Code.ASIN], and the array's order also fixes the order
            // TopX must return them in.
            Assert.Equal(new[] { "B000SHOE01", "B000SHOE02", "B000SHOE03" }, records.Select(r => r.ID[Code.ASIN]));
            Record shoe = records[0];
            Assert.Equal("Trail Runner Shoe", shoe.Name);
            Assert.Equal("http://www.amazon.com/gp/product/B000SHOE01/ref=sr_1_1", shoe.Uri);
            Assert.Equal("$24.99", shoe.Price);
            Assert.Equal("+ $4.99 shipping", shoe.Shipping);
            Assert.Equal("1.2 pounds", shoe.Weight);
            Assert.Equal(new[] { "http://ecx.images-amazon.com/images/I/shoe1-main.jpg", "http://ecx.images-amazon.com/images/I/shoe1-side.jpg" }, shoe.ImageLinks);
            Assert.Equal("A light shoe for running on trails.", shoe.Description);
            Assert.Equal("In Stock.", shoe.Stock);

            // new offers in two sections and on a second page, used offers on their own page
            Assert.Equal(new[] { "Amazon.com:$22.50:New:1:True", "Seller One:$23.00:New:1:True", "Seller Two:$26.00:New:1:False",
                "Seller Three:$21.00:New:1:False", "Used Shoes Co:$15.00:Used - Very Good:2:False", "Bargain Bin:$12.00:Used - Good:2:False" },
                shoe.ShopList.Select(s => string.Join(":", s.Name, s.Price, s.Condition, s.Level, s.FeaturedMerchant)));
            // NewNumber 4 matches the four ShopList entries at Level 1, and UsedNumber 2 matches
            // the two at Level 2.
            Assert.Equal(4, shoe.Summary.NewNumber);
            Assert.Equal(2, shoe.Summary.UsedNumber);
            // Summary prices put a space after the currency sign, unlike ShopList. Of 22.50,
            // 23.00, 26.00 and 21.00 the lowest new price is $ 21.00. Of 15.00 and 12.00 the
            // lowest used price is $ 12.00, and its condition, Used - Good, becomes UsedCondition.
            Assert.Equal("$ 21.00", shoe.Summary.NewLowestPrice);
            Assert.Equal("$ 12.00", shoe.Summary.UsedLowestPrice);
            Assert.Equal("Used - Good", shoe.Summary.UsedCondition);

            // the other layout: title heading, price range, colorImages.initial, no used offers
            Record sneaker = records[1];
            Assert.Equal("Canvas Sneaker", sneaker.Name);
            Assert.Equal("$29.99", sneaker.Price);
            Assert.Equal(new[] { "http://ecx.images-amazon.com/images/I/sneaker.jpg" }, sneaker.ImageLinks);
            Assert.Equal("A classic canvas sneaker.", sneaker.Description);
            Assert.Equal("Only 2 left in stock.", sneaker.Stock);
            // Joined as NewNumber:UsedNumber:NewLowestPrice, this is one new offer, no used offers
            // and a lowest new price of $ 21.00.
            Assert.Equal("1:0:$ 21.00", string.Join(":", sneaker.Summary.NewNumber, sneaker.Summary.UsedNumber, sneaker.Summary.NewLowestPrice));

            // Do stops at the limit within the first page
            Assert.Equal(new[] { "B000SHOE01" }, amazon.Do(new Condition { Keys = { "shoes" }, Limit = 1 }).Select(r => r.ID[Code.ASIN]));
        }

        [Fact]
        public void DoAsyncReportsTheRecordsAndThenProgress100()
        {
            Amazon amazon = new Amazon(Nation.UnitedStates);
            List<SearchEventArgs> events = new List<SearchEventArgs>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The handler records every event and sets done on a Progress of 100. events is read
            // only after done is set.
            amazon.OnProgressChanged += (s, e) => { events.Add((SearchEventArgs)e); if (((SearchEventArgs)e).Progress == 100) done.Set(); };

            // The bool from DoAsync is checked at once; the records are read from the events, not
            // from the return value.
            Assert.True(amazon.DoAsync(new Condition { Keys = { "shoes" }, Limit = 2 }));
            // The 20-second wait bounds the test, and a timeout fails it with the message instead
            // of hanging.
            Assert.True(done.Wait(20000), "no Progress of 100");
            // Expected: one event per record up to Limit 2, in order, each carrying its Product,
            // then a final event whose Product is null, which ?. turns into a null ASIN.
            Assert.Equal(new[] { "B000SHOE01", "B000SHOE02", null }, events.Select(e => e.Product?.ID[Code.ASIN]));
        }

        [Fact]
        public void CategoryAndAsinConditions()
        {
            Amazon amazon = new Amazon(Nation.UnitedStates);
            // Limit 5 is above the three products expected, so Do returns fewer records than the
            // limit when the category holds fewer.
            Assert.Equal(new[] { "B000CAM001", "B000CAM002", "B000CAM003" },
                amazon.Do(new Condition { Category = Camera, Limit = 5 }).Select(r => r.ID[Code.ASIN]));

            // An ASin condition reads that one product; Single() fails the test if Do returns none
            // or more than one.
            Record sneaker = amazon.Do(new Condition { ASin = "B000SHOE02", Limit = 1 }).Single();
            Assert.Equal("B000SHOE02", sneaker.ID[Code.ASIN]);
            Assert.Equal("Canvas Sneaker", sneaker.Name);
        }

        [Fact]
        public void ProductDetailsOfOneRecord()
        {
            Amazon amazon = new Amazon(Nation.UnitedStates);
            // A freshly built AmazonRecord has an empty Name until GetProductDetails fills it.
            Record shoe = new AmazonRecord(amazon, "B000SHOE01", Nation.UnitedStates, "/gp/product/B000SHOE01/ref=wl_it");
            Assert.Equal("", shoe.Name);

            // GetProductDetails takes the record by ref, so the checks read whatever Record the
            // call leaves in shoe.
            Assert.True(amazon.GetProductDetails(ref shoe));
            Assert.Equal("Trail Runner Shoe", shoe.Name);
            Assert.Equal("$24.99", shoe.Price);
            Assert.Equal("$ 21.00", shoe.Summary.NewLowestPrice);
            IDictionary<string, string> info;
            Assert.True(shoe.GetExtendedInfo(out info));
            Assert.Equal("http://www.amazon.com/gp/product/B000SHOE01/ref=wl_it", info["URL"]);
        }

        [Fact]
        public void SummaryInStockTakesTheLowestNewOfferInStock()
        {
            Amazon amazon = new Amazon(Nation.UnitedStates);
            Record shoe = new AmazonRecord(amazon, "B000SHOE01", Nation.UnitedStates, "/gp/product/B000SHOE01");
            amazon.GetProductDetails(ref shoe);

            // Amazon.com ($22.50) and Seller Two ($26.00) are in stock; Seller One and Seller Three ship later
            ((AmazonRecord)shoe).UpdateSummaryInStock();
            // Before UpdateSummaryInStock the lowest new price was $ 21.00 (Seller Three).
            // Afterwards only Amazon.com and Seller Two count, so the price rises to $ 22.50.
            Assert.Equal("$ 22.50", shoe.Summary.NewLowestPrice);
        }

        [Fact]
        public void JapaneseDescriptionBucketBesideTheDetailsBucket()
        {
            Amazon amazon = new Amazon(Nation.Japan);
            // The constructor also accepts a full URL on the Japanese host in place of a path.
            Record clock = new AmazonRecord(amazon, "B00JP00003", Nation.Japan, "http://www.amazon.co.jp/gp/product/B00JP00003");
            amazon.GetProductDetails(ref clock);
            Assert.Equal("電波を受けて時刻を合わせる目覚まし時計です。", clock.Description);
        }

        [Fact]
        public void ABritishProductPriceTableAndItsSummaryInStock()
        {
            Amazon amazon = new Amazon(Nation.UnitedKingdom);
            Record wallet = new AmazonRecord(amazon, "B00UK00001", Nation.UnitedKingdom, "http://www.amazon.co.uk/gp/product/B00UK00001");
            amazon.GetProductDetails(ref wallet);
            // Price keeps the page's form with no space after the pound sign, while summary prices
            // get one.
            Assert.Equal("£8.99", wallet.Price);

            // no in-stock text is known for amazon.co.uk, so every new offer counts
            ((AmazonRecord)wallet).UpdateSummaryInStock();
            // Joined as NewLowestPrice:UsedLowestPrice:UsedCondition.
            Assert.Equal("£ 8.50:£ 5.00:Used - Good", string.Join(":", wallet.Summary.NewLowestPrice, wallet.Summary.UsedLowestPrice, wallet.Summary.UsedCondition));
        }

        [Fact]
        public void ABrazilianProductIsReadPastItsImages()
        {
            Amazon amazon = new Amazon(Nation.Brazil);
            Record tenis = new AmazonRecord(amazon, "B00BR00001", Nation.Brazil, "http://www.amazon.com.br/gp/product/B00BR00001");
            amazon.GetProductDetails(ref tenis);

            // Uri keeps the full URL given to the constructor.
            Assert.Equal("http://www.amazon.com.br/gp/product/B00BR00001", tenis.Uri);
            Assert.Equal("Em estoque.", tenis.Stock);
            // the details bucket's heading is not read as a description in Portuguese
            Assert.Equal("Tênis leve para corrida de rua.", tenis.Description);
        }

        [Fact]
        public void CanadianImagesAreReadFromAnEvalScript()
        {
            Amazon amazon = new Amazon(Nation.Canada);
            Record stick = new AmazonRecord(amazon, "B00CA00001", Nation.Canada, "http://www.amazon.ca/gp/product/B00CA00001");
            amazon.GetProductDetails(ref stick);

            Assert.Equal("Hockey Stick", stick.Name);
            Assert.Equal(new[] { "http://ecx.images-amazon.com/images/I/stick-1.jpg", "http://ecx.images-amazon.com/images/I/stick-2.jpg" }, stick.ImageLinks);
        }

        [Fact]
        public void EvalParametersEndAtTheEvalCallOfAMinifiedLine()
        {
            // The minified line holds two calls. The expected parameters are the eval argument
            // with its quotes and nothing from the P.register call after it.
            Assert.Equal("\"({x:1})\"", JScript.GetParameters("var data = eval(\"({x:1})\"); P.register(\"ImageBlockATF\");"));
        }

        [Fact]
        public void DepartmentsAndSubcategories()
        {
            Amazon amazon = new Amazon(Nation.UnitedStates);
            // A true return from LoadCategory is the precondition for reading MainCategories and
            // their SubCategory lists below.
            Assert.True(amazon.LoadCategory());

            // "All Departments" (search-alias=aps) is left out; names sorted
            Assert.Equal(new[] { "Books", "Electronics" }, amazon.MainCategories.Select(c => c["name"]));
            // Index 1 is Electronics because the departments are sorted by name.
            SiteCategory electronics = amazon.MainCategories[1];
            // A department's url is a search-alias URL with an empty field-keywords.
            Assert.Equal("http://www.amazon.com/s/ref=nb_sb_noss?field-keywords=&url=search-alias=electronics", electronics["url"]);
            // Each subcategory is joined as element name, name, count and url; subcategories are
            // L1 elements that carry a count.
            Assert.Equal(new[] { "L1:Camera & Photo:1234:" + Camera, "L1:Headphones:567:http://www.amazon.com/s/ref=sr_nr_n_1?rh=n:172541" },
                electronics.SubCategory.Select(c => string.Join(":", c.Name, c["name"], c["count"], c["url"])));
            Assert.Equal(new[] { "Literature & Fiction", "Mystery, Thriller & Suspense" }, amazon.MainCategories[0].SubCategory.Select(c => c["name"]));

            SiteCategory camera = electronics.SubCategory[0];
            // Category(SiteCategory) returns the level under the given category. The counts 800
            // and 434 add up to the 1234 shown on Camera & Photo.
            Assert.Equal(new[] { "Digital Cameras:800", "Lenses:434" }, amazon.Category(camera).Select(c => c["name"] + ":" + c["count"]));
        }

        [Fact]
        public void AFrenchCategoryNamedWithJouets()
        {
            Amazon amazon = new Amazon(Nation.France);
            // Built by hand, so Category is shown to work on a node that LoadCategory never
            // produced.
            SiteCategory toys = Category("Jouets premier âge", "http://www.amazon.fr/s/ref=sr_nr_n_3?rh=n:364206031");
            Assert.Equal(new[] { "Hochets:312", "Tapis d'éveil:145" }, amazon.Category(toys).Select(c => c["name"] + ":" + c["count"]));
        }

        [Fact]
        public void LoadCategoryOfASiteThatCannotBeReachedOrReadToTheEnd()
        {
            Assert.False(new Amazon(Nation.Germany).LoadCategory());
            // The drop-down's separator has no value, which ends the load after two departments
            Amazon canada = new Amazon(Nation.Canada);
            // Although two departments were read before the separator, a false load leaves
            // MainCategories empty rather than partly filled.
            Assert.False(canada.LoadCategory());
            Assert.Empty(canada.MainCategories);
        }

        [Fact]
        public void DivisionOfAKeywordSearch()
        {
            Amazon amazon = new Amazon(Nation.UnitedStates);
            double progress = 0;
            // The lambda adds each delta Division reports to progress, and ToList enumerates every
            // division before the checks.
            List<SiteCategory> divisions = amazon.Division("shoes", delta => progress += delta).ToList();

            Assert.Equal(new[] { "Men's Shoes", "Women's Shoes" }, divisions.Select(c => c["name"]));
            Assert.Equal(new[] { "Boots", "Sneakers" }, divisions[0].SubCategory.Select(c => c["name"]));
            // A division without subcategories has an empty SubCategory; Assert.Empty would throw
            // on null.
            Assert.Empty(divisions[1].SubCategory);
            Assert.True(progress > 0);
        }

        [Fact]
        public void CategoryScrapes()
        {
            Amazon amazon = new Amazon(Nation.UnitedStates);
            // Scrap with a category gives full records. OrderBy keeps the ASIN check independent
            // of the order in which Scrap returns them.
            List<Record> details = amazon.Scrap(Category("Camera & Photo", Camera));
            Assert.Equal(new[] { "B000CAM001", "B000CAM002", "B000CAM003" }, details.Select(r => r.ID[Code.ASIN]).OrderBy(a => a));
            Assert.All(details, r => Assert.Equal("Canvas Sneaker", r.Name));
            // Each record carries the scraped category's name as its Category.
            Assert.All(details, r => Assert.Equal("Camera & Photo", r.Category));

            // DoSearchAsinFromCategory collects ASINs and links only: Name stays empty and Uri
            // keeps the listing link with its ref suffix.
            List<Record> asins = amazon.DoSearchAsinFromCategory(Category("Camera & Photo", Camera));
            Assert.Equal(new[] { "B000CAM001", "B000CAM002", "B000CAM003" }, asins.Select(r => r.ID[Code.ASIN]).OrderBy(a => a));
            Assert.All(asins, r => Assert.Equal("", r.Name));
            Assert.Contains(asins, r => r.Uri == "http://www.amazon.com/gp/product/B000CAM003/ref=sr_1_3");
        }

        [Fact]
        public void ALargeCategoryIsScrapedByPriceRange()
        {
            // 1,000 results at 2 a page pass the 400-page limit; "$25 to $50 (750)" passes 90% of it
            Amazon amazon = new Amazon(Nation.UnitedStates);
            // A category this large is split into price ranges.
            List<Record> asins = amazon.DoSearchAsinFromCategory(Category("Digital Cameras", "http://www.amazon.com/s/ref=sr_nr_n_2?rh=n:281052"));
            Assert.Equal(new[] { "B000CAM001", "B000CAM002", "B000CAM003" }, asins.Select(r => r.ID[Code.ASIN]).OrderBy(a => a));
            // Records from a price-range scrape take the range's label as Category instead of the
            // category's name.
            Assert.All(asins, r => Assert.Equal("$25 to $50", r.Category));
        }

        [Fact]
        public void ALargeCategoryInTwoPriceRangesGivesEachItemOnce()
        {
            // 1,000 results at 2 a page pass the 400-page limit; its two price ranges are scraped in parallel
            Amazon amazon = new Amazon(Nation.UnitedStates);
            List<Record> asins = amazon.DoSearchAsinFromCategory(Category("Camcorders", "http://www.amazon.com/s/ref=sr_nr_n_4?rh=n:172421"));
            // Comparing the sorted list to six distinct ASINs fails on any duplicate that the
            // parallel range scrapes might add.
            Assert.Equal(new[] { "B000CCD001", "B000CCD002", "B000CCD003", "B000CCD004", "B000CCD005", "B000CCD006" },
                asins.Select(r => r.ID[Code.ASIN]).OrderBy(a => a));
        }

        [Fact]
        public void SellerScrapeAndWishList()
        {
            Amazon amazon = new Amazon(Nation.UnitedStates);
            // This Scrap overload takes a seller page URL plus two strings and returns records
            // with their names.
            List<Record> items = amazon.Scrap("http://www.amazon.com/s?ie=UTF8&me=A2SHOESTORE", "A2SHOESTORE", "Shoe Store");
            Assert.Equal(new[] { "B000SELL01:Running Sock", "B000SELL02:Shoe Lace", "B000SELL03:Insole" },
                items.Select(r => r.ID[Code.ASIN] + ":" + r.Name).OrderBy(s => s));

            Amazon japan = new Amazon(Nation.Japan);
            // ScrapeWishList returns the list's ASINs as plain strings, in the order asserted.
            Assert.Equal(new[] { "4101010013", "B00JP00001" }, japan.ScrapeWishList("http://www.amazon.co.jp/gp/registry/wishlist/3JPWISH"));
        }

        [Fact]
        public void JudgeAreaTellsTheSitesApart()
        {
            Assert.Equal(Nation.UnitedStates, Amazon.JudgeArea(new Uri("http://www.amazon.com/gp/product/B000SHOE01")));
            // amazon.com.br must not be taken for amazon.com, although its host contains that
            // name.
            Assert.Equal(Nation.Brazil, Amazon.JudgeArea(new Uri("http://www.amazon.com.br/gp/product/B000SHOE01")));
            Assert.Equal(Nation.UnitedKingdom, Amazon.JudgeArea(new Uri("http://www.amazon.co.uk/")));
            // A host that is not an Amazon site falls back to Japan.
            Assert.Equal(Nation.Japan, Amazon.JudgeArea(new Uri("http://www.example.com/")));
        }

        [Fact]
        public void JapaneseKeywordSearch()
        {
            Amazon amazon = new Amazon(Nation.Japan);
            // Limit 5 is above the two products expected back.
            List<Record> records = amazon.TopX(new List<string> { "時計" }, 5);

            Assert.Equal(new[] { "B00JP00001", "B00JP00002" }, records.Select(r => r.ID[Code.ASIN]));
            Record watch = records[0];
            Assert.Equal("腕時計 ソーラー電波", watch.Name);
            Assert.Equal("12,800円", watch.Price);
            Assert.Equal(new[] { "http://ecx.images-amazon.com/images/I/watch-main.jpg" }, watch.ImageLinks);
            Assert.Equal("太陽光で動く電波時計です。", watch.Description);
            Assert.Equal("在庫あり。", watch.Stock);
            // Shop names are joined with their Level: two new offers at 1 and two used offers at
            // 2.
            Assert.Equal(new[] { "Amazon.co.jp:1", "時計の店:1", "中古ショップ:2", "リサイクル堂:2" }, watch.ShopList.Select(s => s.Name + ":" + s.Level));
            // Yen prices follow the same sign-space-amount form as the dollar summaries.
            Assert.Equal("￥ 11,500", watch.Summary.NewLowestPrice);
            Assert.Equal("￥ 6,500", watch.Summary.UsedLowestPrice);
            Assert.Equal("中古品 - 良い", watch.Summary.UsedCondition);
        }
    }
}
