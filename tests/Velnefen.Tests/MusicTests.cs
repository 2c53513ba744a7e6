/*
 * Checks three site readers built on Search: Zappos, Ccr and _5Music. The tests cover loading each
 * site's category tree into SiteCategory nodes, reading the items of a category page by page, and
 * the extended info that each Record carries. The static Music helper pulls that info and the
 * category names out for the asserts. Every test class calls Sites.Use in its constructor. The
 * Zappos tests also drive DoAsync, which reports through OnProgressChanged until Progress reaches
 * 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Velnefen.Search;
using Velnefen.Search.Ccr;
using Velnefen.Search.Zappos;
using Velnefen.Search._5Music;
using Xunit;
using Record = Velnefen.Search.Record;

namespace Velnefen.Tests
{
    internal static class Music
    {
        /// <summary>
        /// GetExtendedInfo hands its dictionary back through an out parameter; this wraps it so
        /// tests can index the result directly.
        /// </summary>
        public static IDictionary<string, string> Info(Record record)
        {
            IDictionary<string, string> info;
            record.GetExtendedInfo(out info);
            return info;
        }

        public static string[] Names(IEnumerable<SiteCategory> categories)
        {
            // Each name is read through the category's string indexer, keeping the input order.
            return categories.Select(c => c["name"]).ToArray();
        }
    }

    /// <summary>Zappos against www.zappos.com of the site stand-in.</summary>
    public class ZapposTests
    {
        private const string Shoes = "http://www.zappos.com/adidas-shoes";
        private const string AsicsShoes = "http://www.zappos.com/asics-shoes";

        public ZapposTests()
        {
            // xUnit builds a new instance for every test, so Sites.Use runs before each one.
            Sites.Use();
        }

        [Fact]
        public void LoadCategoryListsTheLettersWithTheirBrands()
        {
            Zappos zappos = new Zappos();
            // LoadCategory returns true and fills MainCategories with one entry per letter, each
            // holding its brands as SubCategory.
            Assert.True(zappos.LoadCategory());
            SiteCategory[] letters = zappos.MainCategories;
            Assert.Equal(new[] { "A", "B" }, Music.Names(letters));
            Assert.Equal("http://www.zappos.com/brands/a", letters[0]["url"]);
            Assert.Equal(new[] { "Adidas", "Asics" }, Music.Names(letters[0].SubCategory));
            Assert.Equal("http://www.zappos.com/adidas", letters[0].SubCategory[0]["url"]);
            Assert.Equal("http://www.zappos.com/asics", letters[0].SubCategory[1]["url"]);
            Assert.Equal(new[] { "Bogs", "Born" }, Music.Names(letters[1].SubCategory));
        }

        [Fact]
        public void IndexerGivesTheCategoriesOfABrand()
        {
            Zappos zappos = new Zappos();
            zappos.LoadCategory();
            List<SiteCategory> subs = zappos["Adidas"].SubCategory;
            Assert.Equal(new[] { "Shoes", "Sneakers", "Clothing", "Hoodies" }, Music.Names(subs));
            // The type value marks each entry as a Main category or a Sub one: Shoes then
            // Sneakers, and Clothing then Hoodies.
            Assert.Equal(new[] { "Main", "Sub", "Main", "Sub" }, subs.Select(c => c["type"]));
            Assert.Equal(Shoes, subs[0]["url"]);
            // A brand name that is not in the tree gives null rather than throwing.
            Assert.Null(zappos["Nobody"]);
        }

        [Fact]
        public void DoReadsTheItemsOfACategory()
        {
            // Do takes the category address from Condition.Category and returns the items it finds
            // as Record objects.
            List<Record> records = new Zappos().Do(new Condition { Category = Shoes });
            // The item without a brand and the one whose spans stop at a span without a class are left out.
            Assert.Equal(new[] { "Samba", "Gazelle" }, records.Select(r => r.Name));
            Assert.Equal(new[] { "Adidas", "Adidas" }, records.Select(r => r.Brand));
            Assert.Equal(new[] { "$80.00", "$59.99" }, records.Select(r => r.Price));
            Assert.Equal("http://www.zappos.com/p/samba", records[0].Uri);
        }

        [Fact]
        public void DoWithPagesGivesTheCountAndThePages()
        {
            List<string> pages = new List<string>();
            // The ref overload returns the item count, here 4, and fills pages with the category
            // address followed by ?p=2 and ?p=3. An empty category gives 0 and no pages.
            Assert.Equal(4, new Zappos().Do(new Condition { Category = Shoes }, ref pages));
            Assert.Equal(new[] { Shoes, Shoes + "?p=2", Shoes + "?p=3" }, pages);

            pages = new List<string>();
            Assert.Equal(0, new Zappos().Do(new Condition { Category = "http://www.zappos.com/empty-shoes" }, ref pages));
            Assert.Empty(pages);
        }

        [Fact]
        public void DoReadsACategoryCountedInThousands()
        {
            List<Record> records = new Zappos().Do(new Condition { Category = AsicsShoes });
            Assert.Equal(new[] { "Gel-Kayano", "Gel-Nimbus" }, records.Select(r => r.Name));
            List<string> pages = new List<string>();
            // The count of this category comes back whole as 1234, a figure above a thousand.
            Assert.Equal(1234, new Zappos().Do(new Condition { Category = AsicsShoes }, ref pages));
        }

        /// <summary>
        /// Runs one DoAsync and collects every event it raises. The list is locked because events
        /// come from the search as it runs. The caller waits at most ten seconds on done, which is
        /// set at Progress 100.
        /// </summary>
        private static List<SearchEventArgs> RunAsync(Zappos zappos, string url)
        {
            List<SearchEventArgs> events = new List<SearchEventArgs>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            EventHandler handler = (sender, e) =>
            {
                SearchEventArgs ev = (SearchEventArgs)e;
                lock (events)
                    events.Add(ev);
                // Progress is a double, so it is truncated to int before it is compared with 100.
                if ((int)ev.Progress == 100)
                    done.Set();
            };
            zappos.OnProgressChanged += handler;
            // DoAsync returns true when the search starts; the records arrive later through the
            // events.
            Assert.True(zappos.DoAsync(new Condition { Category = url }));
            Assert.True(done.Wait(10000), "no Progress of 100");
            // The handler is removed so that later searches on this instance do not reach this
            // list.
            zappos.OnProgressChanged -= handler;
            return events;
        }

        [Fact]
        public void DoAsyncHandsOnEachRecordAndEndsAtProgress100()
        {
            Zappos zappos = new Zappos();
            List<SearchEventArgs> events = RunAsync(zappos, Shoes);
            Assert.Equal(new[] { "Samba", "Gazelle" }, events.Where(e => e.Product != null).Select(e => e.Product.Name));
            // No event during DoAsync carries a nonzero Count.
            Assert.Equal(0, events.Count(e => e.Count != 0));
            Assert.Equal(100.0, events.Last().Progress);
            // temp holds the two records of the finished search.
            Assert.Equal(2, zappos.temp.Count);
        }

        [Fact]
        public void DoAsyncAgainBeforeTheFirstEndsKeepsTheSearchesApart()
        {
            Zappos zappos = new Zappos();
            // Two searches run on one instance. The countdown waits for two Progress 100 events
            // without a product, and the IsSet check avoids a third Signal, which would throw on a
            // CountdownEvent already at zero.
            CountdownEvent done = new CountdownEvent(2);
            EventHandler handler = (sender, e) =>
            {
                SearchEventArgs ev = (SearchEventArgs)e;
                if (ev.Product == null && (int)ev.Progress == 100 && !done.IsSet)
                    done.Signal();
            };
            zappos.OnProgressChanged += handler;
            Assert.True(zappos.DoAsync(new Condition { Category = Shoes }));
            Assert.True(zappos.DoAsync(new Condition { Category = AsicsShoes }));
            Assert.True(done.Wait(10000), "no Progress of 100");
            zappos.OnProgressChanged -= handler;
            // temp ends with only the second search's records, so the first search's items are not
            // mixed into it.
            Assert.Equal(new[] { "Gel-Kayano", "Gel-Nimbus" }, zappos.temp.Select(r => r.Name));
        }

        [Fact]
        public void DoAsyncEndsAtProgress100WithoutItemsOrPage()
        {
            // One address has no items and the other has no page at all. In both cases Progress
            // must still reach 100, or RunAsync fails, while no event carries a product and temp
            // stays empty.
            foreach (string url in new[] { "http://www.zappos.com/empty-shoes", "http://www.zappos.com/missing" })
            {
                Zappos zappos = new Zappos();
                List<SearchEventArgs> events = RunAsync(zappos, url);
                Assert.All(events, e => Assert.Null(e.Product));
                Assert.Empty(zappos.temp);
            }
        }
    }

    /// <summary>Ccr, with its YesAsia look-ups, against www.ccr.com.tw and www.yesasia.com of the site stand-in.</summary>
    public class CcrTests
    {
        private const string Singers = "http://www.ccr.com.tw/category.php?i=11";

        public CcrTests()
        {
            Sites.Use();
        }

        [Fact]
        public void LoadCategoryReadsTheMenuAndItsSubmenus()
        {
            Ccr ccr = new Ccr();
            Assert.True(ccr.LoadCategory());
            // Single fails the test if the menu name is absent or repeated.
            SiteCategory chinese = ccr.MainCategories.Single(c => c["name"] == "華語");
            Assert.Equal("http://www.ccr.com.tw/category.php?i=10", chinese["url"]);
            Assert.Equal(new[] { "男歌手", "女歌手" }, Music.Names(chinese.SubCategory));
            Assert.Equal("http://www.ccr.com.tw/category.php?i=12", chinese.SubCategory[1]["url"]);
            // A submenu's category value joins the menu name and its own with a hyphen: 華語 and 女歌手
            // give 華語-女歌手.
            Assert.Equal("華語-女歌手", chinese.SubCategory[1]["category"]);
            SiteCategory japanese = ccr.MainCategories.Single(c => c["name"] == "日韓");
            Assert.Equal(new[] { "日本" }, Music.Names(japanese.SubCategory));
            // MainCategories holds exactly these two menus.
            Assert.Equal(2, ccr.MainCategories.Length);
        }

        /// <summary>Ccr at an address that no page answers.</summary>
        private class CcrElsewhere : Ccr
        {
            /// <summary>
            /// Setting Site in a derived constructor changes the base address that LoadCategory
            /// reads.
            /// </summary>
            public CcrElsewhere()
            {
                Site = "http://ccr.com.tw";
            }
        }

        [Fact]
        public void LoadCategoryFailsWhenTheHomePageCannotBeRead()
        {
            Ccr ccr = new CcrElsewhere();
            // An unreadable home page makes LoadCategory return false and leaves MainCategories
            // empty rather than null.
            Assert.False(ccr.LoadCategory());
            Assert.Empty(ccr.MainCategories);
        }

        private static Record Item(List<Record> records, string name)
        {
            // Single fails the test unless exactly one record has the name.
            return records.Single(r => r.Name == name);
        }

        [Fact]
        public void DoReadsEveryPageWithDetailsTracksAndYesAsia()
        {
            // The names are sorted before comparing, so the assert does not depend on the order in
            // which pages were read.
            List<Record> records = new Ccr().Do(new Condition { Category = Singers });
            Assert.Equal(new[] { "Album One", "Album Three", "Album Two" }, records.Select(r => r.Name).OrderBy(n => n));

            Record one = Item(records, "Album One");
            Assert.Equal("350", one.Price);
            Assert.Equal("http://www.ccr.com.tw/goods/101", one.Uri);
            // The keys are labels as written on the pages, and some values keep HTML line breaks
            // such as <BR> and <br>.
            IDictionary<string, string> info = Music.Info(one);
            Assert.Equal("Yamada", info["アーティスト"]);
            Assert.Equal("4988005111111", info["產品條碼"]);
            Assert.Equal("UPCH-1", info["產品編號"]);
            Assert.Equal("環球", info["發行公司"]);
            Assert.Equal("有り", info["在庫有無"]);
            Assert.Equal("http://www.ccr.com.tw/img/101.jpg", info["画像URL"]);
            Assert.Equal("第一張專輯。<BR>第二行。", info["專輯簡介"]);
            Assert.Equal("1. 開始<br>2. 結束<br>", info["專輯曲目"]);
            // YesAsia, Japanese
            Assert.Equal("US$ 25.99", info["Our Price"]);
            Assert.Equal("ファースト・アルバム。<BR>二枚組。", info["YesAsia.com 内容紹介"]);
            Assert.Equal("2010-05-18", info["発売日"]);
            Assert.Equal("日本語", info["言語"]);
            Assert.Equal("山田太郎", info["アーティスト名"]);
            Assert.Equal("ヤマダタロウ", info["アーティスト名(カタカナ)"]);
            Assert.Equal("<ol><li>始まり</li><li>終わり</li></ol>", info["商品情報 / 収録曲"]);
            // YesAsia, English
            Assert.Equal("The first album.", info["YesAsia Editorial Description"]);
            Assert.Equal("Taro Yamada", info["Artist Name(s)"]);
            Assert.Equal("2010-05-18", info["Release Date"]);
            Assert.Equal("http://www.yesasia.com/global/album-one/1001-0-0-0-en/info.html", info["URL(YesAsia)"]);
        }

        [Fact]
        public void YesAsiaIsAskedByProductNumberWhenTheBarcodeFindsNothing()
        {
            List<Record> records = new Ccr().Do(new Condition { Category = Singers });

            // The barcode of Album Two finds nothing on YesAsia, so the lookup goes by its product
            // number.
            IDictionary<string, string> two = Music.Info(Item(records, "Album Two"));
            Assert.Equal("04988005222222", two["產品條碼"]);
            // The barcode as read has a leading zero, and the 改修 value is the same barcode with it
            // removed: 14 digits become 13.
            Assert.Equal("4988005222222", two["產品條碼(改修)"]);
            Assert.Equal("残り僅か", two["在庫有無"]);
            // Japanese: found among the out-of-stock items, the singer standing in for the artist.
            Assert.Equal("2012-01-11", two["発売日"]);
            Assert.Equal("鈴木花子", two["アーティスト名"]);
            Assert.Equal("2012-01-11", two["Release Date"]);
            Assert.Equal("http://www.yesasia.com/global/album-two/1002-0-0-0-en/info.html", two["URL(YesAsia)"]);

            IDictionary<string, string> three = Music.Info(Item(records, "Album Three"));
            Assert.Equal("無し", three["在庫有無"]);
            // Album Three finds nothing at all, so the YesAsia URL and the track list are present
            // as empty strings; an absent key would throw on indexing.
            Assert.Equal("", three["URL(YesAsia)"]);
            Assert.Equal("", three["專輯曲目"]);

            // A category address without a query gives no records.
            Assert.Empty(new Ccr().Do(new Condition { Category = "http://www.ccr.com.tw/category.php" }));
        }

        [Fact]
        public void YesAsiaFindsAProductNumberWithASpaceAndAPlusAndCountsWithCommas()
        {
            List<Record> records = new Ccr().Do(new Condition { Category = "http://www.ccr.com.tw/category.php?i=22" });

            // UPCH-9 (CD+DVD): 1,234 results in either language.
            IDictionary<string, string> five = Music.Info(Item(records, "Album Five"));
            Assert.Equal("2015-03-04", five["発売日"]);
            Assert.Equal("2015-03-04", five["Release Date"]);
            Assert.Equal("http://www.yesasia.com/global/album-five/1005-0-0-0-en/info.html", five["URL(YesAsia)"]);

            // Japanese: found among 1,234 out-of-stock items.
            IDictionary<string, string> six = Music.Info(Item(records, "Album Six"));
            Assert.Equal("2015-03-04", six["発売日"]);
            // Album Six is found only in Japanese, so its URL is the -ja page of the same product
            // whose -en page Album Five links.
            Assert.Equal("http://www.yesasia.com/global/album-five/1005-0-0-0-ja/info.html", six["URL(YesAsia)"]);
        }

        [Fact]
        public void ScrapTakesTheChildrenThenTheCategoryItself()
        {
            Ccr ccr = new Ccr();
            ccr.LoadCategory();
            List<Record> records = ccr.Scrap(ccr.MainCategories.Single(c => c["name"] == "日韓"));
            // The records come in a fixed order, Album Three and then Album Four, and the stock of
            // Album Four reads 未公開.
            Assert.Equal(new[] { "Album Three", "Album Four" }, records.Select(r => r.Name));
            Assert.Equal("未公開", Music.Info(records[1])["在庫有無"]);
        }

        [Fact]
        public void ScrapTakesTheChildrenOfCategoriesLoadedBackFromXml()
        {
            Ccr ccr = new Ccr();
            ccr.LoadCategory();
            string file = System.IO.Path.GetTempFileName();
            // The tree goes out to an XML file and back, so Scrap must find the children in a tree
            // rebuilt by CategoryImportXml as well as in one built by LoadCategory.
            ccr.CategoryExportXml(file);
            Ccr loaded = new Ccr(Velnefen.IO.File<Search.Search>.CategoryImportXml(file));
            // The file is deleted once it has been read back, since Scrap needs only the loaded
            // tree.
            System.IO.File.Delete(file);
            List<Record> records = loaded.Scrap(loaded.MainCategories.Single(c => c["name"] == "日韓"));
            Assert.Equal(new[] { "Album Three", "Album Four" }, records.Select(r => r.Name));
        }
    }

    /// <summary>_5Music against www.5music.com.tw of the site stand-in.</summary>
    public class FiveMusicTests
    {
        private const string Site = "http://www.5music.com.tw/";

        public FiveMusicTests()
        {
            Sites.Use();
        }

        private static SiteCategory Category(string name, string url, string post = "")
        {
            // Builds a bare L1 category on its own XmlDocument, with name, url and, when given, a
            // post body, which is all Scrap is handed here.
            SiteCategory category = new SiteCategory(new XmlDocument(), "L1");
            category["name"] = name;
            category["url"] = url;
            if (post.Length > 0)
                category["post"] = post;
            return category;
        }

        [Fact]
        public void LoadCategoryReadsColumnsAreasAndSingers()
        {
            _5Music music = new _5Music();
            // LoadCategory fills MainCategories with columns, and each column holds areas whose
            // subcategories are singers or letters.
            Assert.True(music.LoadCategory());
            SiteCategory[] columns = music.MainCategories;
            Assert.Equal(new[] { "華語", "日語" }, Music.Names(columns));
            Assert.Equal(Site + "cdmuscd2.asp?mut=A", columns[0]["url"]);

            List<SiteCategory> areas = columns[0].SubCategory;
            Assert.Equal(new[] { "新貨上架", "男藝人", "熱門藝人", "女藝人", "華語DVD" }, Music.Names(areas));
            // The new-arrivals area has no subcategories, while each letter of the male-singer
            // area points at listartb.asp with a post body that carries the letter and the
            // URL-encoded area name.
            Assert.Empty(areas[0].SubCategory);
            Assert.Equal(new[] { "A", "B" }, Music.Names(areas[1].SubCategory));
            Assert.Equal(Site + "listartb.asp", areas[1].SubCategory[0]["url"]);
            Assert.Equal("stxt=A&area=%e8%8f%af%e8%aa%9e", areas[1].SubCategory[0]["post"]);
            Assert.Equal(new[] { "周杰倫", "蔡依林" }, Music.Names(areas[2].SubCategory));
            Assert.Equal(Site + "listcd.asp?s=2", areas[2].SubCategory[1]["url"]);
            Assert.Equal(new[] { "王菲", "莫文蔚" }, Music.Names(areas[3].SubCategory));
            Assert.Equal(new[] { "日本演歌" }, Music.Names(columns[1].SubCategory));
        }

        [Fact]
        public void ScrapWalksTheLetterIndexAndThePages()
        {
            // Scrap follows each letter of the singer index and every page below it; the names are
            // sorted before comparing.
            List<Record> records = new _5Music().Scrap(Category("女藝人", Site + "listsinger.asp?t=F"));
            Assert.Equal(new[] { "1001", "1002", "1003" }, records.Select(r => r.Name).OrderBy(n => n));
            Assert.Equal("精選", Music.Info(records.Single(r => r.Name == "1001"))["專輯名稱"]);
            Assert.Equal("將愛", Music.Info(records.Single(r => r.Name == "1003"))["專輯名稱"]);
        }

        [Fact]
        public void ScrapPostsTheFormOfASingerList()
        {
            List<Record> records = new _5Music().Scrap(Category("A", Site + "listartb.asp", "stxt=A&area=x"));
            Assert.Equal(new[] { "1002" }, records.Select(r => r.Name));
            // The record's Uri is the CD page built from its cdno.
            Assert.Equal(Site + "CDList-C.asp?cdno=1002", records[0].Uri);
            // A list with a select box of pages posts the category's body again with each page.
            records = new _5Music().Scrap(Category("B", Site + "listartb.asp", "stxt=B&area=x"));
            Assert.Equal(new[] { "1001", "1003" }, records.Select(r => r.Name).OrderBy(n => n));
        }

        [Fact]
        public void DoReadsOneCdOrGivesNullForAnUnknownNumber()
        {
            // Do takes CD numbers from Condition.Keys and returns one record for each number.
            List<Record> records = new _5Music().Do(new Condition { Keys = new List<string> { "1001" } });
            IDictionary<string, string> info = Music.Info(records.Single());
            Assert.Equal("1001", info["cdno"]);
            Assert.Equal("王菲", info["藝人/團體"]);
            Assert.Equal("精選", info["專輯名稱"]);
            // The company and the date are joined with a vertical bar.
            Assert.Equal("環球|2010/5/18", info["發行公司/日期"]);
            Assert.Equal("NT$ 380", info["價格"]);
            Assert.Equal(Site + "cdpic/1001.jpg", info["Image"]);
            Assert.Equal("有", info["BUYIT有無"]);
            Assert.Equal("第一行<br>第二行", info["説明"]);
            Assert.Equal("1. 紅豆<br>2. 流年<br>", info["曲目"]);

            // An unknown number yields a list holding one null entry rather than an empty list, so
            // callers must check each element.
            Assert.Equal(new Record[] { null }, new _5Music().Do(new Condition { Keys = new List<string> { "9999" } }));
        }
    }
}
