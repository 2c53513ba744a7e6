/*
 * Checks the HTML table formatters, the database helpers and the observed list. Each test builds
 * its input in memory or in the temp folder, calls one entry point, and checks both the result and
 * any state left behind. The paging test sets static page settings before it fills the list view.
 * The database test deletes the file it created.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Velnefen.Format;
using Velnefen.Search;
using Velnefen.Search.Base;
using Xunit;
using Record = Velnefen.Search.Record;

namespace Velnefen.Tests
{
    public class HtmlTableTests
    {
        [Fact]
        public void AddFillsColumnsTimesRowsAndPullRendersThemRowByRow()
        {
            // A 2 by 2 table holds four cells, so the four Adds succeed and the fifth is refused.
            HtmlTable table = new HtmlTable(2, 2);
            foreach (string item in new[] { "a", "b", "c", "d" })
                Assert.True(table.Add(item));
            Assert.False(table.Add("e"));
            Assert.True(table.isFull);
            // Pull renders the cells two per row, numbering their divs Top_1, Top_2 and so on;
            // counting "<tr" gives the two rows.
            string html = table.Pull();
            Assert.Equal(2, html.Split(new[] { "<tr" }, System.StringSplitOptions.None).Length - 1);
            Assert.Contains("<td align='left' valign='top'><div id=\"Top_1\">a</div></td><td align='left' valign='top'><div id=\"Top_2\">b</div></td></tr>", html);
            // After Pull the table no longer reports full, so it can take cells again.
            Assert.False(table.isFull);
        }

        [Fact]
        public void HtmlTableAmazonMakesWidgetsOfRecordsWithAnAsinAndATag()
        {
            // The tag query parameter of the link shows up as the t= value of the widget; the ASIN
            // is set by hand in the ID map.
            Record tagged = new Record(new Search.Search(), "http://www.amazon.com/dp/B00001?tag=shop-20&x=1");
            tagged.ID[Code.ASIN] = "B00001";
            Record untagged = new Record(new Search.Search(), "http://www.amazon.com/dp/B00002");
            untagged.ID[Code.ASIN] = "B00002";

            HtmlTableAmazon table = new HtmlTableAmazon();
            string widget = table.Format(tagged, Formats.ImageNamePriceRank);
            Assert.Contains("t=shop-20&o=1", widget);
            Assert.Contains("asins=B00001", widget);
            // A record with an ASIN but no tag, or with a tag but no ASIN, formats to an empty
            // string.
            Assert.Equal("", table.Format(untagged));
            Assert.Equal("", table.Format(new Record(new Search.Search(), "http://www.amazon.com/?tag=shop-20")));
            Assert.True(table.Add(tagged));
            // Add refuses a record that would format to nothing.
            Assert.False(table.Add(untagged));
        }

        [Fact]
        public void HtmlTableAmazonRefusesARecordPastColumnsTimesRows()
        {
            Record tagged = new Record(new Search.Search(), "http://www.amazon.com/dp/B00001?tag=shop-20");
            tagged.ID[Code.ASIN] = "B00001";
            HtmlTableAmazon table = new HtmlTableAmazon();
            // Twenty Adds fit and the twenty-first is refused.
            for (int i = 0; i < 20; i++)
                Assert.True(table.Add(tagged));
            Assert.False(table.Add(tagged));
        }
    }

    public class DbManagerTests
    {
        [Fact]
        public void MdbCreateMakesTheDatabaseFileOfItsConnectString()
        {
            string path = Path.Combine(Path.GetTempPath(), "velnefen-test.mdb");
            MDB mdb = new MDB(path);
            // The connect string is the fixed provider prefix followed by the path as given.
            Assert.Equal("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + path, mdb.ConnectString);
            Assert.True(mdb.Create());
            Assert.True(File.Exists(path));
            File.Delete(path);
            // Create returns false rather than throwing when the folder of the path does not
            // exist.
            Assert.False(new MDB(Path.Combine(Path.GetTempPath(), "velnefen-missing", "test.mdb")).Create());
        }

        [Fact]
        public void FillLsvDataShowsOnePageOfTheTable()
        {
            DataTable data = new DataTable();
            data.Columns.Add("Name");
            data.Columns.Add("Price");
            for (int i = 1; i <= 5; i++)
                data.Rows.Add("item" + i, i == 4 ? (object)System.DBNull.Value : (i * 100).ToString());
            // FillLsvData reads page size and page number from these statics, so they are set
            // before the call. Five rows at 2 per page give 3 pages, and page 2 spans records 3 to
            // 4, counted from one.
            ListRecordDbGlobVar.NRPP = 2;
            ListRecordDbGlobVar.Page = 2;
            using (ListView list = new ListView())
            {
                ListRecordDb.FillLsvData(data, list, 0);
                Assert.Equal(3, ListRecordDbGlobVar.TotalPages);
                Assert.Equal(3, ListRecordDbGlobVar.RecStart);
                Assert.Equal(4, ListRecordDbGlobVar.RecEnd);
                Assert.Equal(new[] { "item3", "item4" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
                // The DBNull price of item4 shows as an empty subitem.
                Assert.Equal("", list.Items[1].SubItems[1].Text);
                // There is one list column for each table column.
                Assert.Equal(2, list.Columns.Count);
            }
        }

        [Fact]
        public void ObservedListAddRaisesPropertyChangedWithTheIndex()
        {
            ObservedList<string> list = new ObservedList<string>();
            List<string> changes = new List<string>();
            // Each Add raises PropertyChanged with the new item's index as the property name, "0"
            // then "1".
            list.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
            list.Add("a");
            list.Add("b");
            Assert.Equal(new[] { "0", "1" }, changes);
        }
    }
}
