using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Velnefen.Search;
using Velnefen.Search.Hotel;
using Xunit;
using Record = Velnefen.Search.Record;

namespace Velnefen.Tests
{
    public class JalanTests
    {
        public JalanTests()
        {
            Sites.Use();
        }

        private static SiteCategory Area(string url)
        {
            SiteCategory category = new SiteCategory(new XmlDocument(), "L2");
            category["url"] = url;
            return category;
        }

        private static List<string[]> Scrap(string url, JalanArea area)
        {
            SiteCategory category = Area(url);
            Jalan jalan = new Jalan(category);
            List<Record> records = jalan.Scrap(category);
            Assert.Equal(JalanRecord.Keys(area), jalan.RecordColumn);
            return records.Cast<JalanRecord>().Select(r => r.Data).OrderBy(d => d[0]).ToList();
        }

        [Fact]
        public void LoadCategoryReadsJapaneseAndOverseasAreas()
        {
            Jalan jalan = new Jalan();
            Assert.True(jalan.LoadCategory());
            SiteCategory[] main = jalan.MainCategories;

            Assert.Equal(new[] { "日本", "海外" }, main.Select(c => c["name"]));
            // The 海外 link of the top page is left to the overseas part.
            Assert.Equal(new[] { "北海道", "青森" }, main[0].SubCategory.Select(c => c["name"]).OrderBy(n => n));
            Assert.Equal("http://www.jalan.net/hokkaido/", SiteCategory.Get(main, "北海道", "L1")["url"]);

            // A s12_66b item is followed to its own page; s12_66 items are leaves with the list url.
            SiteCategory sapporo = SiteCategory.Get(main, "札幌", "L2");
            Assert.Equal("", sapporo["url"]);
            Assert.Equal(new[] { "札幌駅周辺", "すすきの" }, sapporo.SubCategory.Select(c => c["name"]));
            Assert.Equal("http://www.jalan.net/uw/uwp1400/uww1400.do?dateUndecided=1&lrgCd=010202&distCd=01", sapporo.SubCategory[0]["url"]);
            Assert.Equal("http://www.jalan.net/uw/uwp1400/uww1400.do?dateUndecided=1&lrgCd=020300&distCd=01", SiteCategory.Get(main, "弘前", "L2")["url"]);

            Assert.Equal("http://www.jalan.net/kaigai/asia/", SiteCategory.Get(main, "アジア", "L1")["url"]);
            Assert.Equal("http://www.jalan.net/kaigai/korea/seoul/", SiteCategory.Get(main, "ソウル", "L2")["url"]);
            Assert.Equal("http://www.jalan.net/kaigai/hawaii-guam/guam/", SiteCategory.Get(main, "グアム", "L2")["url"]);
        }

        [Fact]
        public void ScrapPostsForTheNextPageAndFillsTheJapaneseColumns()
        {
            List<string[]> data = Scrap("http://www.jalan.net/uw/uwp1400/uww1400.do?dateUndecided=1&lrgCd=010202&distCd=01", JalanArea.Japan);

            Assert.Equal(new[] { "300001", "300002", "300003" }, data.Select(d => d[0]));
            Assert.Equal(new[] { "300001", "ホテル札幌ステーション", "http://img.jalan.jp/jalan/images/pictL/Y300001001.jpg",
                "北海道札幌市北区北7条西4丁目", "JR札幌駅北口より徒歩2分", "15:00", "10:00",
                "43.4.5.100", "141.21.1.500", "http://www.jalan.net/yad300001/?yadNo=300001" }, data[0]);
            // Each record reads its own map link, not the first one of the page.
            Assert.Equal(new[] { "43.4.20.300", "141.20.40.700" }, data[1].Skip(7).Take(2));
            // The third hotel is on page 2, which is POSTed in Shift_JIS.
            Assert.Equal(new[] { "時計台ホテル", "43.3.40.900" }, new[] { data[2][1], data[2][7] });
        }

        [Fact]
        public void ScrapFollowsAPlainNextLinkOverseas()
        {
            List<string[]> data = Scrap("http://www.jalan.net/kaigai/korea/seoul/", JalanArea.Korea);

            // The overseas link drops its query; the map page gives iniPy/iniPx.
            Assert.Equal(new[] { "500001", "ロッテホテルソウル", "Lotte Hotel Seoul", "http://img.jalan.jp/kaigai/H500001.jpg",
                "ソウル特別市中区乙支路30", "+82-2-771-1000", "14:00", "12:00",
                "37.5651", "126.9810", "http://www.jalan.net/kaigai/hotel/500001/" }, data[0]);
            // Page 2, reached by the plain 次へ link: no map link, no phone row.
            Assert.Equal(new[] { "500002", "明洞ステイ", "Myeongdong Stay", "", "ソウル特別市中区明洞2街", "", "", "",
                "", "", "http://www.jalan.net/kaigai/hotel/500002/" }, data[1]);
        }

        [Fact]
        public void HotelCreateBuildsTheEngineForTheCategory()
        {
            var engine = Hotel.Create("Velnefen.Search.Hotel.Jalan", Area("http://www.jalan.net/kaigai/thailand/bangkok/"));

            Assert.IsType<Jalan>(engine);
            Assert.Equal(JalanRecord.Keys(JalanArea.Other), engine.RecordColumn);
            Assert.NotEqual(JalanRecord.Keys(JalanArea.Korea), engine.RecordColumn);
        }
    }

    public class AgodaTests
    {
        public AgodaTests()
        {
            Sites.Use();
        }

        [Fact]
        public void LoadCategoryFindsAreasByTheCountrySearch()
        {
            Agoda agoda = new Agoda();
            Assert.True(agoda.LoadCategory());
            SiteCategory[] main = agoda.MainCategories;

            Assert.Equal(new[] { "Asia", "Europe" }, main.Select(c => c["name"]));
            Assert.Equal(new[] { "Japan", "Thailand" }, main[0].SubCategory.Select(c => c["name"]).OrderBy(n => n));
            Assert.Equal("http://www.agoda.com/europe/france.html", main[1].SubCategory.Single()["url"]);

            // Only results that end with the country and show a count; a country without an answer has none.
            SiteCategory thailand = SiteCategory.Get(main, "Thailand", "L1");
            Assert.Equal(new[] { "Bangkok, Thailand|2", "Phuket, Thailand|2" }, thailand.SubCategory.Select(c => c["name"] + "|" + c["count"]));
            // Every area keeps the page's url; its own hotel list is the answer to its postback there.
            Assert.All(thailand.SubCategory, c => Assert.Equal("http://www.agoda.com/asia/thailand.html", c["url"]));
            Assert.Empty(SiteCategory.Get(main, "Japan", "L1").SubCategory);
        }

        [Fact]
        public void ScrapGivesEachAreaOfACountryItsOwnHotels()
        {
            Agoda agoda = new Agoda();
            agoda.LoadCategory();

            Assert.Equal(new[] { "Riverside Hotel", "Sukhumvit Inn" }, agoda.Scrap(SiteCategory.Get(agoda.MainCategories, "Bangkok, Thailand", "L2")).Select(r => r.Name).OrderBy(n => n));
            Assert.Equal(new[] { "Kata Villa", "Patong Bay Resort" }, agoda.Scrap(SiteCategory.Get(agoda.MainCategories, "Phuket, Thailand", "L2")).Select(r => r.Name).OrderBy(n => n));
        }

        [Fact]
        public void ScrapReadsTheHotelsOfALoadedArea()
        {
            Agoda agoda = new Agoda();
            agoda.LoadCategory();
            List<Record> records = agoda.Scrap(SiteCategory.Get(agoda.MainCategories, "Bangkok, Thailand", "L2"));

            Assert.Equal(new[] { "Riverside Hotel", "Sukhumvit Inn" }, records.Select(r => r.Name).OrderBy(n => n));
            Record riverside = records.Single(r => r.Name == "Riverside Hotel");
            Assert.Equal("http://www.agoda.co.th/asia/thailand/bangkok/riverside_hotel.html", riverside.Uri);

            IDictionary<string, string> info;
            Assert.True(riverside.GetExtendedInfo(out info));
            Assert.Equal("โรงแรมริเวอร์ไซด์", info["NameThailand"]);
            Assert.Equal(new[] { "เอเชีย", "ประเทศไทย", "กรุงเทพ", "ริมแม่น้ำ" }, new[] { info["continent"], info["country"], info["area_1"], info["area_2"] });
            Assert.Equal("4.5", info["star_rank"]);
            Assert.Equal("257 Charoennakorn Rd, Bangkok", info["address"]);
            Assert.Equal("latitude=13.7226", info["latitude"]);
            Assert.Equal("longitude=100.5133", info["longitude"]);
            Assert.Equal("120", info["number_of_rooms"]);
            Assert.Equal("Suvarnabhumi 30 km", info["distance_airport"]);
            // A photo without a title is described by its strong text.
            Assert.Equal(new[] { "http://pix.agoda.net/1/lobby.jpg", "ล็อบบี้", "http://pix.agoda.net/1/pool.jpg", "สระว่ายน้ำกลางแจ้ง" },
                new[] { info["photo1_url"], info["photo1_description"], info["photo2_url"], info["photo2_description"] });
            // Black is there, gray is not, an unlisted facility is FALSE.
            Assert.Equal(new[] { "True", "False", "FALSE" }, new[] { info["สปา"], info["ซาวน่า"], info["คาสิโน"] });
            Assert.Equal(new[] { "Children are welcome.", "Infants 0-2 stay free.", "Children 3-11 stay free.", "Extra bed 800 THB." },
                new[] { info["policies"], info["infant"], info["children"], info["extra_policies"] });
            Assert.Equal("12:00", info["เช็คเอาท์"]);

            // Without the address paragraph, the star class alone.
            Assert.True(records.Single(r => r.Name == "Sukhumvit Inn").GetExtendedInfo(out info));
            Assert.Equal(new[] { "3", "", "ประเทศไทย" }, new[] { info["star_rank"], info["address"], info["country"] });
            // A photo with neither title nor strong text keeps its place with an empty description.
            Assert.Equal(new[] { "http://pix.agoda.net/2/facade.jpg", "", "http://pix.agoda.net/2/room.jpg", "ห้องพัก" },
                new[] { info["photo1_url"], info["photo1_description"], info["photo2_url"], info["photo2_description"] });
        }

        [Fact]
        public void ScrapReadsEachHotelPageWhateverItsFacilities()
        {
            Agoda agoda = new Agoda();
            agoda.LoadCategory();
            var infos = HotelWorld.Infos(agoda.Scrap(SiteCategory.Get(agoda.MainCategories, "Phuket, Thailand", "L2")));

            // Only the hotel's facility list counts, not the room's, and the page is read on to the name.
            IDictionary<string, string> patong = infos["Patong Bay Resort"];
            Assert.Equal(new[] { "True", "True", "False", "ป่าตอง เบย์ รีสอร์ท", "4" },
                new[] { patong["สระว่ายน้ำกลางแจ้ง"], patong["ตู้นิรภัย"], patong["ห้องฟิตเนส"], patong["NameThailand"], patong["star_rank"] });
            // A facility list without entries.
            IDictionary<string, string> kata = infos["Kata Villa"];
            Assert.Equal(new[] { "FALSE", "กะตะ วิลล่า", "3.5" }, new[] { kata["สปา"], kata["NameThailand"], kata["star_rank"] });

            // A hotel whose page can't be had keeps the name and link of the list.
            IDictionary<string, string> rivoli = HotelWorld.Infos(agoda.Scrap(SiteCategory.Get(agoda.MainCategories, "Paris, France", "L2")))["Hotel Rivoli"];
            Assert.Equal(new[] { "http://www.agoda.co.th/europe/france/paris/hotel_rivoli.html", "" }, new[] { rivoli["URL"], rivoli["NameThailand"] });
        }
    }
}
