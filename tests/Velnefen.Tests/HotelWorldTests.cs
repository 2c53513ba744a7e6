/*
 * Tests category loading and scraping for the hotel and travel engines, using a static helper
 * class shared by all of them. Each test class calls Sites.Use in its constructor. LoadCategory
 * tests walk the returned SiteCategory tree by name and level through HotelWorld.Find and compare
 * sorted child names with HotelWorld.Names. Scrap tests build a category with HotelWorld.Category,
 * scrap it, and read each record's extended info through HotelWorld.Infos, keyed by record name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Velnefen.Search;
using Velnefen.Search.Hotel;
using Xunit;
using Record = Velnefen.Search.Record;

namespace Velnefen.Tests
{
    /// <summary>
    /// Helpers for the category trees and records of the hotel and travel engines.
    /// </summary>
    internal static class HotelWorld
    {
        /// <summary>
        /// Find wraps SiteCategory.Get in an assertion, so a missing node fails with its name and
        /// level in the message, such as "京都市 L2", instead of a later null reference.
        /// </summary>
        public static SiteCategory Find(IEnumerable<SiteCategory> tree, string name, string level)
        {
            SiteCategory found = SiteCategory.Get(tree, name, level);
            Assert.True(found != null, name + " " + level);
            return found;
        }

        /// <summary>The names of the children, sorted ordinally.</summary>
        public static string Names(SiteCategory parent)
        {
            // Ordinal order compares code points, so the expected strings do not depend on the
            // culture the tests run under.
            return string.Join(",", parent.SubCategory.Select(c => c["name"]).OrderBy(n => n, StringComparer.Ordinal));
        }

        /// <summary>
        /// The category is always made at level L2 on an empty XmlDocument with only url and type
        /// set; callers add other keys such as nation themselves.
        /// </summary>
        public static SiteCategory Category(string url, string type)
        {
            SiteCategory category = new SiteCategory(new XmlDocument(), "L2");
            category["url"] = url;
            category["type"] = type;
            return category;
        }

        /// <summary>The records by name, each as its extended info.</summary>
        public static Dictionary<string, IDictionary<string, string>> Infos(List<Record> records)
        {
            // ToDictionary throws on two records with the same Name, so each scrap under test must
            // yield distinct names; the bool from GetExtendedInfo is ignored and the info is kept
            // as returned.
            return records.ToDictionary(r => r.Name, r => { IDictionary<string, string> info; r.GetExtendedInfo(out info); return info; });
        }
    }

    public class ExpediaTests
    {
        public ExpediaTests()
        {
            // xUnit creates a new instance of the class for each test, so this runs before every
            // test.
            Sites.Use();
        }

        [Fact]
        public void LoadCategoryReadsRyokanAreasAndOverseasCities()
        {
            Expedia expedia = new Expedia();
            Assert.True(expedia.LoadCategory());
            // Japanese roots go prefecture at L1 and city at L2, while overseas roots go region
            // L1, country L2 and city L3, as the Find calls below show.
            SiteCategory[] roots = expedia.MainCategories;
            Assert.Equal(new[] { "日本", "海外" }, roots.Select(c => c["name"]));

            // The placeholder option and a prefecture without its city input are left out, as is a
            // city entry without a name.
            Assert.Equal("京都府,東京都", HotelWorld.Names(roots[0]));
            SiteCategory kyoto = HotelWorld.Find(roots, "京都府", "L1");
            Assert.Equal("京都市,福知山市", HotelWorld.Names(kyoto));
            Assert.Equal("http://ryokan.expedia.co.jp/avail/26100", HotelWorld.Find(roots, "京都市", "L2")["url"]);
            Assert.Equal("http://ryokan.expedia.co.jp/avail/13104", HotelWorld.Find(roots, "新宿区", "L2")["url"]);

            // Regions with the airport code Other are left out; countries and cities come from the
            // nested lists of the script.
            Assert.Equal("アジア,ヨーロッパ", HotelWorld.Names(roots[1]));
            Assert.Equal("タイ,韓国", HotelWorld.Names(HotelWorld.Find(roots, "アジア", "L1")));
            Assert.Equal("バンコク,プーケット", HotelWorld.Names(HotelWorld.Find(roots, "タイ", "L2")));
            // Overseas cities sit one level deeper than Japanese ones, at L3.
            Assert.Equal("http://www.expedia.co.jp/Hotel-Search?destination=PAR", HotelWorld.Find(roots, "パリ", "L3")["url"]);
        }
    }

    public class TravelTests
    {
        public TravelTests()
        {
            Sites.Use();
        }

        [Fact]
        public void LoadCategoryReadsDomesticAndOverseasAreas()
        {
            Travel travel = new Travel();
            List<double> progress = new List<double>();
            // Every progress value is recorded; LoadCategory reports 50 and then 100, so the list
            // must hold exactly these two values in that order.
            travel.OnProgressChanged += (s, e) => progress.Add(((SearchEventArgs)e).Progress);
            Assert.True(travel.LoadCategory());
            Assert.Equal(new double[] { 50, 100 }, progress);

            SiteCategory[] roots = travel.MainCategories;
            Assert.Equal(new[] { "日本", "海外" }, roots.Select(c => c["name"]));
            // Ordinal sorting puts 京都 before 北海道 by code point, whatever the order on the page.
            Assert.Equal("京都,北海道", HotelWorld.Names(roots[0]));

            // The area's name is dropped from the labels; an entry without an image is skipped.
            SiteCategory hokkaido = HotelWorld.Find(roots, "北海道", "L1");
            Assert.Equal("ホテル,観光", HotelWorld.Names(hokkaido));
            SiteCategory sights = hokkaido.SubCategory.Single(c => c["name"] == "観光");
            Assert.Equal("http://4travel.jp/domestic/area/hokkaido/kankou/", sights["url"]);
            // Each entry carries type and nation keys; a domestic entry has nation jp, while the
            // overseas hotel entry below has an empty nation.
            Assert.Equal("kankou", sights["type"]);
            Assert.Equal("jp", sights["nation"]);

            // A hotel entry becomes the hotel search of its area in areadata.js (EUC-JP).
            SiteCategory hotels = hokkaido.SubCategory.Single(c => c["name"] == "ホテル");
            // The expected url is built from the local date plus one day, formatted yyyy-MM-dd, to
            // match the stay_date in the hotel search url.
            string tomorrow = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
            Assert.Equal("http://4travel.jp/domestic/hotel_search/?t_code=7f00000101hokkaido&s_code=&stay_date=" + tomorrow
                + "&stay_count=1&room_user_count=2&room_count=1&meal_flag=", hotels["url"]);
            Assert.Equal("hotel", hotels["type"]);
            // csvName joins the area name and the entry name with a space.
            Assert.Equal("北海道 ホテル", hotels["csvName"]);

            // Without an area of its name in areadata.js, the hotel entry keeps its own page.
            SiteCategory kyoto = HotelWorld.Find(roots, "京都", "L1");
            Assert.Equal("http://4travel.jp/domestic/area/kyoto/hotel/", kyoto.SubCategory.Single(c => c["name"] == "ホテル")["url"]);
            Assert.Equal("restaurant", kyoto.SubCategory.Single(c => c["name"] == "グルメ")["type"]);

            // Overseas: the countries of every continent, each with its continent.
            Assert.Equal("タイ,フランス,韓国", HotelWorld.Names(roots[1]));
            SiteCategory thailand = HotelWorld.Find(roots, "タイ", "L1");
            // Each overseas country carries its continent's name in the continent key.
            Assert.Equal("アジア", thailand["continent"]);
            Assert.Equal("ヨーロッパ", HotelWorld.Find(roots, "フランス", "L1")["continent"]);
            SiteCategory thaiHotels = thailand.SubCategory.Single(c => c["name"] == "ホテル");
            Assert.Equal("http://4travel.jp/overseas/area/asia/thailand/hotel/", thaiHotels["url"]);
            // The overseas hotel entry keeps its own listing url and has an empty nation.
            Assert.Equal("", thaiHotels["nation"]);
        }

        [Fact]
        public void ScrapReadsEveryPageAndEachHotel()
        {
            SiteCategory category = HotelWorld.Category("http://4travel.jp/overseas/area/asia/thailand/hotel/", "hotel");
            Travel travel = new Travel(category);
            List<Record> events = new List<Record>();
            // The lock serializes the adds, since List<T> does not support concurrent writers and
            // the event may be raised from more than one thread.
            travel.OnProgressChanged += (s, e) => { lock (events) events.Add(((SearchEventArgs)e).Product); };
            List<Record> records = travel.Scrap(category);

            Assert.Equal(3, records.Count);
            // There is one progress event per scraped record: three records, three events.
            Assert.Equal(3, events.Count);
            var infos = HotelWorld.Infos(records);
            Assert.Equal(new[] { "シーロム・ホテル", "ホテル・サイアム", "リバーサイド・イン" }, infos.Keys.OrderBy(n => n, StringComparer.Ordinal));

            IDictionary<string, string> siam = infos["ホテル・サイアム"];
            Assert.Equal("http://4travel.jp/overseas/area/asia/thailand/bangkok/hotel/10001/", siam["URL"]);
            // A missing deeper breadcrumb leaves area_3 as an empty string rather than an absent
            // key.
            Assert.Equal(new[] { "アジア", "タイ", "バンコク", "シーロム", "" }, new[] { "continent", "country", "area_1", "area_2", "area_3" }.Select(k => siam[k]));
            Assert.Equal("Hotel Siam", siam["name_en"]);
            // An unused third tag slot is also an empty string, so the joined value ends with a
            // comma.
            Assert.Equal("ホテル,高級,", siam["tag1"] + "," + siam["tag2"] + "," + siam["tag3"]);
            Assert.Equal("http://img.4travel.jp/img/hotel/10001_2.jpg", siam["photo2"]);
            Assert.Equal("3 Silom Road", siam["address"]);
            Assert.Equal("BTSサラデーン駅から5分", siam["access"]);
            Assert.Equal("13.7246,100.5305", siam["latitude"] + "," + siam["longitude"]);
            Assert.Equal("24時間", siam["opening_hours"]);
            Assert.Equal("http://www.hotelsiam.example/", siam["home_page"]);

            // The rows of dl.group win over the address block; the map may give lat= and lon=.
            IDictionary<string, string> inn = infos["リバーサイド・イン"];
            Assert.Equal("12 Charoen Krung Road", inn["address"]);
            Assert.Equal("船着場から徒歩2分", inn["access"]);
            Assert.Equal("なし", inn["close_day"]);
            Assert.Equal("13.7400,100.4950", inn["latitude"] + "," + inn["longitude"]);
            Assert.Equal("バンコク", inn["area_1"]);
            Assert.Equal("Riverside Inn", infos["シーロム・ホテル"]["name_en"]);
            // Each hotel page reads through, so refreshing its details succeeds.
            Assert.All(records, r => Assert.True(r.RefreshDetails()));
        }

        [Fact]
        public void ScrapOfADomesticAreaGivesJapanAndAreasFromTheThirdCrumb()
        {
            SiteCategory category = HotelWorld.Category("http://4travel.jp/domestic/area/kyoto/gourmet/", "restaurant");
            // With nation set to jp, continent and country come out as アジア and 日本, and area_1 to
            // area_3 follow the breadcrumbs, leaving area_4 empty.
            category["nation"] = "jp";
            var infos = HotelWorld.Infos(new Travel(category).Scrap(category));

            Assert.Equal(new[] { "祇園 白川", "祇園 花見小路" }, infos.Keys.OrderBy(n => n, StringComparer.Ordinal));
            IDictionary<string, string> shop = infos["祇園 花見小路"];
            Assert.Equal("http://4travel.jp/domestic/area/kyoto/kyoto/gion/restaurant/20001/", shop["URL"]);
            Assert.Equal(new[] { "アジア", "日本", "京都", "京都市", "祇園", "" },
                new[] { "continent", "country", "area_1", "area_2", "area_3", "area_4" }.Select(k => shop[k]));
            Assert.Equal("京都府京都市東山区祇園町", shop["address"]);
            // Fee and good_for values are kept as the page text, with the yen sign and the
            // Japanese comma.
            Assert.Equal("5,000円", shop["fees"]);
            Assert.Equal("ランチ、ディナー", shop["good_for"]);
        }
    }

    public class TripadvisorTests
    {
        public TripadvisorTests()
        {
            Sites.Use();
        }

        [Fact]
        public void LoadCategoryReadsSightsAndRestaurantsInThreeLevels()
        {
            Tripadvisor tripadvisor = new Tripadvisor();
            Assert.True(tripadvisor.LoadCategory());
            SiteCategory[] roots = tripadvisor.MainCategories;
            // Roots are compared after sorting, so their order is not part of the check.
            Assert.Equal(new[] { "世界のレストラン", "世界の観光スポット" }, roots.Select(c => c["name"]).OrderBy(n => n, StringComparer.Ordinal));

            SiteCategory sights = roots.Single(c => c["name"] == "世界の観光スポット");
            Assert.Equal("アジア,ヨーロッパ", HotelWorld.Names(sights));
            SiteCategory asia = sights.SubCategory.Single(c => c["name"] == "アジア");
            Assert.Equal("タイ,日本", HotelWorld.Names(asia));
            SiteCategory thailand = asia.SubCategory.Single(c => c["name"] == "タイ");
            // Name holds the level: a country two steps below the root is L2.
            Assert.Equal("L2", thailand.Name);
            Assert.Equal("http://www.tripadvisor.jp/AllLocations-g293915-c2-Attractions-Thailand.html", thailand["url"]);

            // An area without a table of areas is pointed at the listing its heading links to.
            SiteCategory europe = sights.SubCategory.Single(c => c["name"] == "ヨーロッパ");
            Assert.Empty(europe.SubCategory);
            Assert.Equal("http://www.tripadvisor.jp/Attractions-g4-Activities-Europe.html", europe["url"]);
            // The count is kept as a string, like every other key of the category.
            Assert.Equal("1520", europe["count"]);

            SiteCategory restaurants = roots.Single(c => c["name"] == "世界のレストラン");
            Assert.Equal("中国,日本", HotelWorld.Names(restaurants.SubCategory.Single(c => c["name"] == "アジア")));
            Assert.Equal("イタリア,フランス", HotelWorld.Names(restaurants.SubCategory.Single(c => c["name"] == "ヨーロッパ")));
        }

        [Fact]
        public void ScrapReadsTheListingAndEachPlaceWithItsEnglishName()
        {
            SiteCategory category = HotelWorld.Category("http://www.tripadvisor.jp/AllLocations-g293915-c2-Attractions-Thailand.html", "");
            Tripadvisor tripadvisor = new Tripadvisor(category);
            int events = 0;
            // Only events that carry a product are counted, and Interlocked keeps the count exact
            // if events fire at once; two places give two such events.
            tripadvisor.OnProgressChanged += (s, e) => { if (((SearchEventArgs)e).Product != null) System.Threading.Interlocked.Increment(ref events); };
            List<Record> records = tripadvisor.Scrap(category);

            Assert.Equal(2, events);
            var infos = HotelWorld.Infos(records);
            Assert.Equal(new[] { "ワット・アルン", "王宮" }, infos.Keys.OrderBy(n => n, StringComparer.Ordinal));

            IDictionary<string, string> palace = infos["王宮"];
            Assert.Equal("Grand Palace", palace["name_en"]);
            Assert.Equal("王宮", palace["name_ja"]);
            Assert.Equal("http://www.tripadvisor.jp/Attraction_Review-g293916-d311043-Reviews-Grand_Palace-Bangkok.html", palace["URL"]);
            Assert.Equal(new[] { "アジア", "タイ", "バンコク", "" }, new[] { "continent", "country", "area_1", "area_2" }.Select(k => palace[k]));
            Assert.Equal("10200", palace["post_code"]);
            // The address is compared after trimming, so surrounding whitespace in it is not
            // checked.
            Assert.Equal("Na Phra Lan Road, バンコク", palace["address"].Trim());
            Assert.Equal("+66 2 623 5500", palace["phone_number"]);
            Assert.Equal("info@grandpalace.example", palace["email"]);
            Assert.Equal("史跡・名所", palace["genre"]);
            // Coordinates are compared as text, so their digits must match exactly.
            Assert.Equal("13.750025,100.491276", palace["latitude"] + "," + palace["longitude"]);

            IDictionary<string, string> arun = infos["ワット・アルン"];
            Assert.Equal("Wat Arun", arun["name_en"]);
            Assert.Equal("34 Arun Amarin Road", arun["address"]);
            // A place with no email gives an empty string, not a missing key.
            Assert.Equal("", arun["email"]);
            Assert.Equal("寺院", arun["genre"]);
            Assert.Equal("13.743742,100.488876", arun["latitude"] + "," + arun["longitude"]);
        }

        [Fact]
        public void ScrapOfAnAreaTableScrapsTheListingOfEachAreaThatLeadsToOne()
        {
            // Of Asia's areas, Japan's page is missing and gives nothing; Thailand's leads to its listing.
            SiteCategory category = HotelWorld.Category("http://www.tripadvisor.jp/AllLocations-g2-c2-Attractions-Asia.html", "");
            // Only the Thailand listing adds records, so the result is the same two places as in
            // the direct listing scrap above.
            List<Record> records = new Tripadvisor(category).Scrap(category);
            Assert.Equal(new[] { "ワット・アルン", "王宮" }, records.Select(r => r.Name).OrderBy(n => n, StringComparer.Ordinal));
        }
    }
}
