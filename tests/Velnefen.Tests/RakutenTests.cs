/*
 * Checks the Rakuten and RakutenJp readers. The tests load department, brand and subcategory
 * trees, split a keyword search into categories with Division, read the category tree of an
 * address with Category, and gather records with Scrap and Do. The Names helpers sort in ordinal
 * order and join with commas, so each assert compares one string whatever order the pages were
 * read in. Child picks a subcategory by name and fails the test if that name is absent or
 * repeated.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Velnefen.Search;
using Velnefen.Search.Rakuten;
using Xunit;
using Record = Velnefen.Search.Record;

namespace Velnefen.Tests
{
    /// <summary>
    /// Rakuten (rakuten.com) and RakutenJp (rakuten.co.jp, EUC-JP) against the site stand-in.
    /// </summary>
    public class RakutenTests
    {
        private const string Books = "http://www.rakuten.com/SR/SearchResults.aspx?&sid=11";

        public RakutenTests()
        {
            // xUnit builds a new instance for every test, so Sites.Use runs before each one.
            Sites.Use();
        }

        private static string Names(IEnumerable<SiteCategory> cats)
        {
            // Ordinal order sorts by character code, so the result does not depend on the culture,
            // which matters for the Japanese names.
            return string.Join(",", cats.Select(c => c["name"]).OrderBy(n => n, System.StringComparer.Ordinal));
        }

        private static string Names(IEnumerable<Record> records)
        {
            return string.Join(",", records.Select(r => r.Name).OrderBy(n => n, System.StringComparer.Ordinal));
        }

        private static SiteCategory Child(SiteCategory cat, string name)
        {
            return cat.SubCategory.Single(c => c["name"] == name);
        }

        [Fact]
        public void LoadCategoryReadsDepartmentsWithBrandsAndTheirSubcategoryTrees()
        {
            Rakuten r = new Rakuten();
            Assert.True(r.LoadCategory());

            // MainCategories holds departments with their brands, while SubCategories holds a
            // separate category tree for each department.
            Assert.Equal("Books,Toys", Names(r.MainCategories));
            SiteCategory books = r.MainCategories.Single(c => c["name"] == "Books");
            Assert.Equal("Penguin,Wiley", Names(books.SubCategory));
            SiteCategory wiley = Child(books, "Wiley");
            // A brand's url is the department search with sort, pv, sid and mfgid. The brand's
            // mfgid and its count, kept as text with its comma, are stored as well.
            Assert.Equal("http://www.rakuten.com/SR/SearchResults.aspx?sort=0&pv=1&sid=11&mfgid=102", wiley["url"]);
            Assert.Equal("102", wiley["mfgid"]);
            Assert.Equal("2,000", wiley["count"]);
            // Toys' brands come from the pages of its "more" block, each brand once.
            Assert.Equal("Hasbro,Lego,Mattel,Playmobil", Names(r.MainCategories.Single(c => c["name"] == "Toys").SubCategory));

            Assert.Equal("Books,Toys", Names(r.SubCategories));
            SiteCategory tree = r.SubCategories.Single(c => c["name"] == "Books");
            Assert.Equal(Books, tree["url"]);
            Assert.Equal("Cooking,Fiction", Names(tree.SubCategory));
            SiteCategory mystery = Child(Child(tree, "Fiction"), "Mystery");
            // Name holds the level tag: L2 for Mystery, two steps below Books.
            Assert.Equal("L2", mystery.Name);
            // A subcategory's url is the department url with &tcid= and the category number added.
            Assert.Equal(Books + "&tcid=3017", mystery["url"]);
            Assert.Equal("3", mystery["count"]);
            Assert.Equal("Dolls,Puzzles", Names(r.SubCategories.Single(c => c["name"] == "Toys").SubCategory));
        }

        [Fact]
        public void DivisionSplitsAKeywordSearchIntoCategoriesAndTheirChildren()
        {
            List<double> reports = new List<double>();
            // reports.Add is passed as the progress callback.
            List<SiteCategory> cats = new Rakuten().Division("red pen", reports.Add).ToList();

            Assert.Equal("Art,Office", Names(cats));
            SiteCategory office = cats.Single(c => c["name"] == "Office");
            // The keyword is form-encoded, so red pen becomes red+pen, and each category adds its
            // own tcid.
            Assert.Equal("http://www.rakuten.com/SR/SearchResults.aspx?qu=red+pen&tcid=501", office["url"]);
            Assert.Equal("Markers,Pens", Names(office.SubCategory));
            Assert.Equal("http://www.rakuten.com/SR/SearchResults.aspx?qu=red+pen&tcid=601", Child(office, "Pens")["url"]);
            Assert.Equal("Brushes,Inks", Names(cats.Single(c => c["name"] == "Art").SubCategory));
            // The last progress report is 100.
            Assert.Equal(100, reports.Last());
        }

        [Fact]
        public void CategoryReadsTheTreeOfAUrlLeavingOutItsBrand()
        {
            // The mfgid brand filter on the input address is left out of the category urls, which
            // are Books plus a tcid.
            List<SiteCategory> cats = new Rakuten().Category(Books + "&mfgid=101").ToList();

            Assert.Equal("Cooking,Fiction", Names(cats));
            SiteCategory fiction = cats.Single(c => c["name"] == "Fiction");
            // Categories at the top of the returned list carry the level L0.
            Assert.Equal("L0", fiction.Name);
            Assert.Equal(Books + "&tcid=3016", fiction["url"]);
            Assert.Equal("Fantasy,Mystery", Names(fiction.SubCategory));
            Assert.Equal(Books + "&tcid=3018", Child(fiction, "Fantasy")["url"]);
        }

        [Fact]
        public void CategoryReadsALevelOfMoreThanAHundredCategories()
        {
            const string coins = "http://www.rakuten.com/SR/SearchResults.aspx?&sid=33";
            List<SiteCategory> cats = new Rakuten().Category(coins).ToList();

            // All 101 entries of the level come back, the last being 2013 with its own tcid and
            // count.
            Assert.Equal(101, cats.Count);
            SiteCategory last = cats.Single(c => c["name"] == "2013");
            Assert.Equal(coins + "&tcid=7113", last["url"]);
            Assert.Equal("54", last["count"]);
        }

        [Fact]
        public void ScrapReadsEachLeafPageByPageAndALargeLeafBrandByBrand()
        {
            Rakuten r = new Rakuten();
            // Category(Books) gives the tree whose Fiction node Scrap then walks.
            SiteCategory fiction = r.Category(Books).Single(c => c["name"] == "Fiction");

            List<Record> records = r.Scrap(fiction);

            // Mystery: two pages (grid, then table layout); Fantasy (1,497): its brands Tor and Orbit.
            Assert.Equal("Gone Girl,Leviathan Wakes,Mistborn,Rebecca,The Big Sleep,The Fifth Season,The Way of Kings", Names(records));
            Record rebecca = records.Single(x => x.Name == "Rebecca");
            Assert.Equal("$8.00", rebecca.Price);
            IDictionary<string, string> info;
            Assert.True(rebecca.GetExtendedInfo(out info));
            Assert.Equal("1003", info["Featured Code"]);
            Assert.Equal("http://www.rakuten.com/prod/rebecca/1003.html", info["URL"]);
            // ID[Code.OTHER] holds the item number read for the record, 2001 for Mistborn.
            Assert.Equal("2001", records.Single(x => x.Name == "Mistborn").ID[Code.OTHER]);
        }

        [Fact]
        public void DoOfACategoryOverTheLimitSplitsItByPriceAndReportsCompletion()
        {
            Rakuten r = new Rakuten();
            List<double> progress = new List<double>();
            // The handler locks the list in case events arrive from more than one thread.
            r.OnProgressChanged += (s, e) => { lock (progress) progress.Add(((SearchEventArgs)e).Progress); };

            List<Record> records = r.Do(new Condition { Category = "http://www.rakuten.com/SR/SearchResults.aspx?sort=0&pv=1&sid=11&mfgid=102" });

            // 2,000 books split into eight price ranges of $12.50 from $0 to $100: every range's record.
            Assert.Equal("CCNA Study Guide,CISSP Study Guide,Clean Architecture,Data Science Handbook,Excel For Dummies,"
                + "Linux Bible,Python For Dummies,SQL All-in-One", Names(records));
            // Data Science Handbook keeps its item number, 3006, in ID[Code.OTHER].
            Assert.Equal("3006", records.Single(x => x.Name == "Data Science Handbook").ID[Code.OTHER]);
            // Progress ends at 100 once Do has read every range.
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void JpLoadCategoryReadsGroupsGenresAndTwoLevelsBelow()
        {
            RakutenJp r = new RakutenJp();
            Assert.True(r.LoadCategory());

            Assert.Equal("ファッション,本・雑誌・コミック", Names(r.MainCategories));
            SiteCategory fashion = r.MainCategories.Single(c => c["name"] == "ファッション");
            Assert.Equal("メンズファッション,レディースファッション", Names(fashion.SubCategory));
            SiteCategory ladies = Child(fashion, "レディースファッション");
            Assert.Equal("http://www.rakuten.co.jp/category/ladiesfashion/", ladies["url"]);
            Assert.Equal("スカート,トップス", Names(ladies.SubCategory));
            Assert.Equal("シャツ,パンツ", Names(Child(fashion, "メンズファッション").SubCategory));
            SiteCategory tops = Child(ladies, "トップス");
            // Levels go from group to genre, then L2, then L3, and an L3 entry carries a count and
            // a search.rakuten.co.jp genre url.
            Assert.Equal("L2", tops.Name);
            Assert.Equal("Tシャツ・カットソー,ニット・セーター", Names(tops.SubCategory));
            SiteCategory tshirts = Child(tops, "Tシャツ・カットソー");
            Assert.Equal("L3", tshirts.Name);
            Assert.Equal("4321", tshirts["count"]);
            Assert.Equal("http://search.rakuten.co.jp/search/mall/-/555087/", tshirts["url"]);
            // The 2 genres hold 2 L2 entries each, and each L2 entry holds 2 L3 entries, so the
            // total is 2 × 2 × 2 = 8.
            Assert.Equal(8, fashion.SubCategory.SelectMany(g => g.SubCategory).SelectMany(l2 => l2.SubCategory).Count());
            // A genre page without a side list gives a genre without subcategories.
            Assert.Empty(Child(r.MainCategories.Single(c => c["name"] == "本・雑誌・コミック"), "本").SubCategory);
        }

        [Fact]
        public void JpDivisionSplitsAKeywordSearchIntoGenresAndTheirChildren()
        {
            // Division accepts null for the progress callback.
            List<SiteCategory> cats = new RakutenJp().Division("green tea", null).ToList();

            Assert.Equal("スイーツ・お菓子,水・ソフトドリンク", Names(cats));
            SiteCategory drinks = cats.Single(c => c["name"] == "水・ソフトドリンク");
            // Counts are kept as strings: the genre holds 120 items and its お茶・紅茶 child holds 80.
            Assert.Equal("120", drinks["count"]);
            Assert.Equal("お茶・紅茶,水・ミネラルウォーター", Names(drinks.SubCategory));
            SiteCategory tea = Child(drinks, "お茶・紅茶");
            // In Division results the children are L1, one level below the genre.
            Assert.Equal("L1", tea.Name);
            Assert.Equal("80", tea["count"]);
            Assert.Equal("和菓子,洋菓子", Names(cats.Single(c => c["name"] == "スイーツ・お菓子").SubCategory));
        }

        [Fact]
        public void JpScrapReadsEveryPageAndGivesEachRecordItsCategory()
        {
            RakutenJp r = new RakutenJp();
            // The category comes from Division, so Scrap reads the keyword search pages of お茶・紅茶.
            SiteCategory tea = Child(r.Division("green tea", null).Single(c => c["name"] == "水・ソフトドリンク"), "お茶・紅茶");

            List<Record> records = r.Scrap(tea);

            Assert.Equal("八女玉露 50g,玄米茶 200g,静岡煎茶 100g", Names(records));
            // Every record's Category is set to the name of the category that was scraped.
            Assert.All(records, x => Assert.Equal("お茶・紅茶", x.Category));
            Record genmai = records.Single(x => x.Name == "玄米茶 200g");
            Assert.Equal("540円", genmai.Price);
            Assert.Equal("http://item.rakuten.co.jp/teashop/genmai-02/", genmai.Uri);
            // ID[Code.OTHER] equals the last path segment of the record's Uri.
            Assert.Equal("genmai-02", genmai.ID[Code.OTHER]);
        }

        [Fact]
        public void JpScrapOfASearchWithoutHitsGivesNoRecords()
        {
            // A hand-made L0 category whose address is a keyword search with no hits.
            SiteCategory search = new SiteCategory(new XmlDocument(), "L0");
            search["name"] = "抹茶 ラーメン";
            search["url"] = "http://search.rakuten.co.jp/search/mall?v=&s=&p=&min=&max=&g=&sitem=matcha+ramen&st=&nitem=";

            Assert.Empty(new RakutenJp().Scrap(search));
        }

        [Fact]
        public void JpScrapReadsASearchOfOnePageAsItIs()
        {
            RakutenJp r = new RakutenJp();
            SiteCategory wagashi = Child(r.Division("green tea", null).Single(c => c["name"] == "スイーツ・お菓子"), "和菓子");

            // A search with a single page of results is read as it is.
            Assert.Equal("抹茶大福 6個,抹茶羊羹 1本", Names(r.Scrap(wagashi)));
        }
    }
}
