/*
 * Checks the eBay scraper: its four-level category load, keyword and category searches, divisions
 * by keyword and by seller, and the filters that rewrite a category's url and count it again.
 * CoinsUsCategory builds a small L2 tree by hand for the scrape and filter tests.
 * EbayRecord.NotGetShipment is a static switch, so the test that clears it sets it back in a
 * finally block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Velnefen.Search;
using Velnefen.Search.Ebay;
using Xunit;
using Record = Velnefen.Search.Record;

namespace Velnefen.Tests
{
    /// <summary>
    /// The eBay scraper against the pages of stubs/Sites/www.ebay.com.
    /// </summary>
    public class EbayTests
    {
        /// <summary>
        /// The Coins: US url; the filter tests expect it as the prefix of each rewritten url.
        /// </summary>
        private const string CoinsUs = "http://www.ebay.com/sch/Coins-US/253/i.html?rt=nc";

        public EbayTests()
        {
            Sites.Use();
        }

        /// <summary>
        /// Ignores the bool GetExtendedInfo returns; callers index the dictionary straight away.
        /// </summary>
        private static IDictionary<string, string> Info(Record record)
        {
            IDictionary<string, string> info;
            record.GetExtendedInfo(out info);
            return info;
        }

        private static string[] Names(IEnumerable<SiteCategory> categories)
        {
            return categories.Select(c => c["name"]).ToArray();
        }

        /// <summary>Coins: US with its children Cents (results under any filter) and Dollars (none once filtered).</summary>
        private static SiteCategory CoinsUsCategory()
        {
            // Both levels are created on one XmlDocument before AppendChild joins them.
            XmlDocument doc = new XmlDocument();
            SiteCategory coins = new SiteCategory(doc, "L2");
            coins["name"] = "Coins: US";
            coins["url"] = CoinsUs;
            foreach (string[] sub in new[] { new[] { "Cents", "11" }, new[] { "Dollars", "12" } })
            {
                SiteCategory c = new SiteCategory(doc, "L3");
                c["name"] = sub[0];
                c["url"] = "http://www.ebay.com/sch/" + sub[0] + "/" + sub[1] + "/i.html?_dcat=" + sub[1];
                coins.AppendChild(c);
            }
            return coins;
        }

        [Fact]
        public void LoadCategoryBuildsFourLevelsWithNamesUrlsAndCounts()
        {
            Ebay ebay = new Ebay(Nation.UnitedStates);
            Assert.True(ebay.LoadCategory());

            SiteCategory[] main = ebay.MainCategories;
            Assert.Equal(new[] { "Collectibles", "Electronics", "Gift Cards & Coupons" }, Names(main));
            // Levels are element names, L0 for main categories down to L3.
            Assert.Equal("L0", main[0].Name);
            Assert.Equal("http://www.ebay.com/Collectibles", main[0]["url"]);

            Assert.Equal(new[] { "Coins", "Postcards", "Stamps" }, Names(main[0].SubCategory));
            SiteCategory coins = main[0].SubCategory[0];
            Assert.Equal("L1", coins.Name);
            // An L1 url carries the query string rt=nc&LH_BIN=1&_ipg=200, the same one
            // SetFilterBuyItNow appends below.
            Assert.Equal("http://www.ebay.com/sch/Coins/11116/i.html?rt=nc&LH_BIN=1&_ipg=200", coins["url"]);

            // A group with its links, and a group read from its own page
            Assert.Equal(new[] { "Coins: US", "Coins: World" }, Names(coins.SubCategory));
            SiteCategory us = coins.SubCategory[0], world = coins.SubCategory[1];
            Assert.Equal("L2", us.Name);
            Assert.Equal(CoinsUs, us["url"]);
            // Counts stay strings as the page shows them, thousands separator included. 1,234
            // equals Cents 800 plus Dollars 434, just as World's 56 equals 30 plus 26.
            Assert.Equal("1,234", us["count"]);
            Assert.Equal(new[] { "Cents", "Dollars" }, Names(us.SubCategory));
            Assert.Equal(new[] { "800", "434" }, us.SubCategory.Select(c => c["count"]));
            Assert.Equal("L3", us.SubCategory[0].Name);
            Assert.Equal("http://www.ebay.com/sch/Cents/11/i.html?_dcat=11", us.SubCategory[0]["url"]);
            Assert.Equal("56", world["count"]);
            Assert.Equal(new[] { "Asia", "Europe" }, Names(world.SubCategory));
            Assert.Equal(new[] { "30", "26" }, world.SubCategory.Select(c => c["count"]));

            // A "see all" link takes the place of the category page
            SiteCategory cameras = main[1].SubCategory.Single();
            Assert.Equal("Cameras & Photo", cameras["name"]);
            Assert.Equal("http://www.ebay.com/sch/Cameras/625/all.html", cameras["url"]);
            Assert.Equal(new[] { "Compact", "DSLR" }, Names(cameras.SubCategory.Single().SubCategory));

            // The hub page's switch to the list view, which shows the switch again
            SiteCategory postcards = main[0].SubCategory[1];
            // Postcards' url gets the same query string as Coins.
            Assert.Equal("http://www.ebay.com/sch/Postcards/914/i.html?rt=nc&LH_BIN=1&_ipg=200", postcards["url"]);
            Assert.Equal(new[] { "US States", "World" }, Names(postcards.SubCategory.Single().SubCategory));
            // A top category without a list of subcategories
            Assert.Empty(main[2].SubCategory);
        }

        [Fact]
        public void DoWithKeywordsGivesRecordsWithTheirDetails()
        {
            // The parameterless Ebay is used, and both keywords go into one search.
            List<Record> records = new Ebay().Do(new Condition { Keys = { "ipod", "nano" } });
            Assert.Equal(2, records.Count);

            IDictionary<string, string> a = Info(records.Single(r => r.Name == "Apple iPod nano 8GB"));
            Assert.Equal("applefan", a["Seller"]);
            Assert.Equal("New", a["Condition"]);
            // Number holds the UPC when the item has one.
            Assert.Equal("885909254026", a["Number"]);
            Assert.Equal("http://i.ebayimg.com/images/110001.jpg", a["Image"]);
            Assert.Equal("$89.99", a["Price"]);
            Assert.Equal("http://www.ebay.com/itm/Apple-iPod-nano-8GB/110001", a["URL"]);

            // No UPC: the item number; a converted price wins over the list's
            IDictionary<string, string> b = Info(records.Single(r => r.Name == "Apple iPod nano 4GB"));
            Assert.Equal("oldgear", b["Seller"]);
            Assert.Equal("Used", b["Condition"]);
            // Without a UPC the item number 110002 is used, the same number that ends the item's
            // URL.
            Assert.Equal("110002", b["Number"]);
            Assert.Equal("http://i.ebayimg.com/images/110002.jpg", b["Image"]);
            Assert.Equal("JPY 2,100", b["Price"]);
            Assert.Equal("http://www.ebay.com/itm/Apple-iPod-nano-4GB/110002", b["URL"]);
            // Shipping stays empty while NotGetShipment is on.
            Assert.Equal(string.Empty, records[0].Shipping);
        }

        [Fact]
        public void ShippingCostIsAskedForOnlyWhenTurnedOn()
        {
            // NotGetShipment is static and shared by every test, so the finally block restores it
            // even when an assertion throws.
            EbayRecord.NotGetShipment = false;
            try
            {
                List<Record> records = new Ebay().Do(new Condition { Keys = { "ipod", "nano" } });
                Assert.Equal("$12.00", records.Single(r => r.Name == "Apple iPod nano 8GB").Shipping);
                Assert.Equal(string.Empty, records.Single(r => r.Name == "Apple iPod nano 4GB").Shipping);
            }
            finally
            {
                EbayRecord.NotGetShipment = true;
            }
        }

        [Fact]
        public void DoAsyncReportsEachRecordAndThenCompletion()
        {
            Ebay ebay = new Ebay();
            List<Record> reported = new List<Record>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            ebay.OnProgressChanged += (sender, e) =>
            {
                SearchEventArgs args = (SearchEventArgs)e;
                lock (reported)
                {
                    // The final event carries no Product, so only real records are collected.
                    if (args.Product != null)
                        reported.Add(args.Product);
                }
                if (args.Progress == 100)
                    done.Set();
            };

            Assert.True(ebay.DoAsync(new Condition { Keys = { "ipod", "nano" } }));
            Assert.True(done.Wait(20000));
            lock (reported)
            {
                // Records arrive from the worker in no fixed order, so the names are sorted.
                Assert.Equal(new[] { "Apple iPod nano 4GB", "Apple iPod nano 8GB" }, reported.Select(r => r.Name).OrderBy(n => n));
            }
        }

        [Fact]
        public void DoWithACategoryAndScrapWithAndWithoutACondition()
        {
            Ebay ebay = new Ebay();
            // A Condition with a Category url searches that category page.
            List<Record> all = ebay.Do(new Condition { Category = CoinsUs });
            Assert.Equal(new[] { "1921 Morgan Dollar", "2020 Silver Eagle" }, all.Select(r => r.Name).OrderBy(n => n));

            SiteCategory coins = CoinsUsCategory();
            // Without a condition, Scrap of the hand-built tree returns both items.
            Assert.Equal(2, ebay.Scrap(coins).Count);

            // Only the "New" condition of the category is scraped
            coins["condition"] = "new";
            // Single() also proves that the condition drops the used item.
            Record only = ebay.Scrap(coins).Single();
            Assert.Equal("2020 Silver Eagle", only.Name);
            Assert.Equal("New", only.Condition);
            // Scrap leaves the category's children in place.
            Assert.Equal(new[] { "Cents", "Dollars" }, Names(coins.SubCategory));
        }

        [Fact]
        public void DivisionByKeywordsAndBySeller()
        {
            List<double> reports = new List<double>();
            List<SiteCategory> groups = new Ebay().Division("ipod nano", p => reports.Add(p)).ToList();
            Assert.Equal(new[] { "Cell Phones", "Consumer Electronics" }, Names(groups));
            // Group counts are strings; the L1 group under Consumer Electronics carries the same 2
            // as its parent.
            Assert.Equal(new[] { "1", "2" }, groups.Select(c => c["count"]));
            Assert.Equal("L0", groups[0].Name);
            SiteCategory ipods = groups[1].SubCategory.Single();
            Assert.Equal("iPods & MP3 Players", ipods["name"]);
            Assert.Equal("2", ipods["count"]);
            Assert.Equal("L1", ipods.Name);
            // One report a group, each its share of 100
            Assert.Equal(new[] { 50.0, 50.0 }, reports);

            // Division also takes a Provider, and the progress callback may be null.
            List<SiteCategory> seller = new Ebay().Division(new Provider { Name = "applefan" }, null).ToList();
            Assert.Equal(new[] { "Cell Phones", "Consumer Electronics" }, Names(seller));
            // A seller with no items gives null, unlike a keyword search with no results, which
            // gives an empty sequence.
            Assert.Null(new Ebay().Division(new Provider { Name = "nobody" }, null));
        }

        [Fact]
        public void FiltersRewriteTheUrlCountAgainAndDropEmptyChildren()
        {
            Ebay ebay = new Ebay();
            // Bounds are written with three decimals, so 10 and 50 become _udlo=10.000 and
            // _udhi=50.000, and the counts are read again: 2 for the category.
            SiteCategory price = ebay.SetFilterPrice(CoinsUsCategory(), 10, 50);
            Assert.Equal(CoinsUs + "&_mPrRngCbx=1&_udlo=10.000&_udhi=50.000", price["url"]);
            Assert.Equal("2", price["count"]);
            // Dollars has no results under the filter and is dropped, leaving Cents with a count
            // of 1.
            SiteCategory cents = price.SubCategory.Single();
            Assert.Equal("http://www.ebay.com/sch/Cents/11/i.html?_dcat=11&_mPrRngCbx=1&_udlo=10.000&_udhi=50.000", cents["url"]);
            Assert.Equal("1", cents["count"]);
            // New bounds take the place of the old ones; zero leaves one open
            price = ebay.SetFilterPrice(price, 20, 0);
            // 20 replaces the old lower bound, and 0 for the upper bound removes _udhi instead of
            // writing _udhi=0.000.
            Assert.Contains("_udlo=20.000", price["url"]);
            Assert.DoesNotContain("_udlo=10.000", price["url"]);
            Assert.DoesNotContain("_udhi", price["url"]);

            SiteCategory bin = ebay.SetFilterBuyItNow(CoinsUsCategory());
            // SetFilterBuyItNow appends its query string, and the empty Dollars child is dropped
            // again.
            Assert.Equal(CoinsUs + "&rt=nc&LH_BIN=1&_ipg=200", bin["url"]);
            Assert.Equal(new[] { "Cents" }, Names(bin.SubCategory));
            // A category that already carries the filter is returned as the same object.
            Assert.Same(bin, ebay.SetFilterBuyItNow(bin));

            SiteCategory place = ebay.SetFilterLocation(CoinsUsCategory(), "NorthAmerica");
            // A known region name adds LH_PrefLoc; an unknown name such as Mars leaves the url as
            // it was.
            Assert.Equal(CoinsUs + "&LH_PrefLoc=3", place["url"]);
            Assert.Equal(new[] { "Cents" }, Names(place.SubCategory));
            Assert.Equal(CoinsUs, ebay.SetFilterLocation(CoinsUsCategory(), "Mars")["url"]);
            // Dollars, which has no results once filtered, gives null instead of a category.
            Assert.Null(ebay.SetFilterLocation(CoinsUsCategory().SubCategory[1], "worldwide"));
        }

        [Fact]
        public void ASearchOverTenThousandIsSplitIntoPriceBands()
        {
            // The search is split into price bands and their results merged, and the four distinct
            // lamps come back.
            List<Record> records = new Ebay().Do(new Condition { Keys = { "lamp" } });
            Assert.Equal(new[] { "Clip lamp", "Desk lamp", "Floor lamp", "Table lamp" }, records.Select(r => r.Name).OrderBy(n => n));
        }

        [Fact]
        public void FailedFetchesAndEmptySearchesGiveEmptyResults()
        {
            Ebay uk = new Ebay(Nation.UnitedKingdom);
            // A failed load answers false and leaves MainCategories empty.
            Assert.False(uk.LoadCategory());
            Assert.Empty(uk.MainCategories);

            Ebay ebay = new Ebay();
            // A search without results gives an empty list, not null.
            Assert.Empty(ebay.Do(new Condition { Keys = { "unobtainium" } }));
            Assert.Empty(ebay.Division("unobtainium", null));
        }
    }
}
