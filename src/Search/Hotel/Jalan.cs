/*
 * Scrapes hotel listings from the jalan.net site in two phases: building a category tree, then
 * collecting records for one category. LoadCategory fetches the domestic top page and the overseas
 * page and walks their area links into a tree of SiteCategory nodes under two L0 roots. The
 * Japanese side is walked recursively, and progress is split between the two halves. Scrap follows
 * the 次へ links from a category's search page, checking that each page still has results, then
 * hands the page list to _GetResult, which parses pages in parallel into JalanRecord objects. The
 * area taken from the category URL decides which column set the header and every record use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net;

using Velnefen.Net;
using Velnefen.Search.HtmlParser;

namespace Velnefen.Search.Hotel
{
    public class Jalan : Search
    {
        /// <summary>
        /// Area of the category this instance scrapes. It keeps the enum's default value unless the
        /// SiteCategory constructor sets it, and it is passed to every JalanRecord so the record's
        /// columns match _header.
        /// </summary>
        private JalanArea _area;

        public Jalan()
        {
            Site = "http://www.jalan.net";
            // Overseas root; overseas L1 category URLs are built from it as _OverSea + "/" + href.
            _OverSea = Site + "/kaigai";
            Xml = "jalan.xml";
            AllCategoriesUrl = Site + "/sch/allcategories/";
            _Query = Site + "/sch/i.html?_sac=1&_nkw=";
            // Caps how many result pages _GetResult parses at the same time.
            MaxDegreeOfParallelism = 8;

            // Plain two-column header; the SiteCategory constructor replaces it with the area's
            // column set.
            _header = new List<string>() { "Name", "URL" };
        }

        public Jalan(SiteCategory category)
            : this()
        {
            string url = category["url"];

            if (url.StartsWith("http://www.jalan.net/kaigai"))
            {
                if (url.StartsWith("http://www.jalan.net/kaigai/korea"))
                {
                    _area = JalanArea.Korea;
                }

                else if (url.StartsWith("http://www.jalan.net/kaigai/hong-kong"))
                {
                    _area = JalanArea.HongKong;
                }
                else if (url.StartsWith("http://www.jalan.net/kaigai/china/beijing"))
                {
                    _area = JalanArea.BeiJing;
                }
                else if (url.StartsWith("http://www.jalan.net/kaigai/china/shanghai"))
                {
                    _area = JalanArea.ShangHai;
                }
                else if (url.StartsWith("http://www.jalan.net/kaigai/china/dalian"))
                {
                    _area = JalanArea.DaLian;
                }
                else if (url.StartsWith("http://www.jalan.net/kaigai/hawaii-guam"))
                {
                    _area = JalanArea.Hawaii;
                }
                else
                {
                    _area = JalanArea.Other;
                }
            }
            else
            {
                _area = JalanArea.Japan;
            }

            // Header columns follow the area: Japan gives column set 0, the listed overseas areas
            // set 1, and Other set 2, the same choice JalanRecord makes for its values.
            _header = JalanRecord.Keys(_area).ToList<string>();

        }

        /// <summary>
        /// Copies another search's main and sub categories into this one's _Category, appended as
        /// two arrays in that order, so the tree can be reused without reloading it from the site.
        /// </summary>
        public Jalan(Search search)
            : this()
        {
            List<SiteCategory> cat = new List<SiteCategory>();

            foreach (SiteCategory m in search.MainCategories)
            {
                cat.Add(m);
            }

            _Category.Add(cat.ToArray());

            {
                List<SiteCategory> sub = new List<SiteCategory>();

                foreach (SiteCategory m in search.SubCategories)
                {
                    sub.Add(m);
                }


                _Category.Add(sub.ToArray());
            }
        }
        /// <summary>
        /// Field initializers run before the constructor body, so Jalan() overwrites these empty
        /// defaults.
        /// </summary>
        private string AllCategoriesUrl = String.Empty;
        private string _Query = string.Empty;
        private string _OverSea = string.Empty;
        private CookieContainer _myCookie = new CookieContainer();


        /// <summary>
        /// Builds two L0 roots, 日本 and 海外, attaches the L1 areas each loader returns, then stores
        /// both roots as one array in _Category. The Japan loader reports progress from 0 to 50 and
        /// the overseas loader from 50 to 100, so they must run in this order for progress to rise
        /// steadily.
        /// </summary>
        public override bool LoadCategory()
        {
            List<SiteCategory> cat = new List<SiteCategory>();

            SiteCategory jp = new SiteCategory(_CategoryNodeDoc, "L0");
            jp["name"] = "日本";

            List<SiteCategory> children = _LoadCategoryJp();
            foreach (SiteCategory m in children)
            {
                jp.AppendChild(m);
            }

            cat.Add(jp);

            SiteCategory oversea = new SiteCategory(_CategoryNodeDoc, "L0");
            oversea["name"] = "海外";
            children = _LoadCategoryOversea();
            foreach (SiteCategory m in children)
            {
                oversea.AppendChild(m);
            }
            cat.Add(oversea);

            _Category.Add(cat.ToArray());

            // Exports only when the setting string is exactly "True"; the comparison is case
            // sensitive.
            if (_setting["jalan", "Xml"].Equals("True"))
            { 
                CategoryExportXml(Xml);
            }

            return true;
        }

        /// <summary>
        /// Reads the area-links lists from the top page. A failure at any point leaves the
        /// categories built so far, still sorted, rather than throwing.
        /// </summary>
        private List<SiteCategory> _LoadCategoryJp()
        {
            List<SiteCategory> cat = new List<SiteCategory>();

            try
            {
                HtmlDocument doc = htmldoc.Get(Site, "UTF-8");

                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();

                HtmlNode html = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                HtmlNode[] nodes = html.SelectNodes(".//dl[@class = \"area-links\"]").ToArray();
                // The first pass only counts links to get the progress denominator. For example,
                // with 40 links the 10th category added reports 50 * 10 / 40 = 12.5.
                int total = 0;
                foreach (HtmlNode node in nodes)
                {
                    HtmlNodeCollection ddNode = node.SelectNodes("./dd/a[@href]");

                    total += ddNode.Count;

                }
                foreach (HtmlNode node in nodes)
                {
                    HtmlNodeCollection ddNode = node.SelectNodes("./dd/a[@href]");

                    foreach (HtmlNode m in ddNode)
                    {
                        SiteCategory c = new SiteCategory(_CategoryNodeDoc, "L1");
                        c["name"] = Velnefen.Net.HtmlDoc.Decode(m.InnerText);

                        // Overseas links are skipped here because _LoadCategoryOversea builds that
                        // branch from its own page.
                        if (!c["name"].Contains("海外"))
                        {
                            c["url"] = Site + Velnefen.Net.HtmlDoc.Decode(m.Attributes["href"].Value);
                            List<SiteCategory> children = _LoadJpArea(c["url"]);

                            foreach (SiteCategory child in children)
                            {
                                c.AppendChild(child);
                            }
                            cat.Add(c);

                            ProgressChanged(50d * cat.Count / total);
                        }
                        

                    }
                }
            }
            catch (Exception)
            {
            }
            cat.Sort(new Comparison<SiteCategory>(CompareByCategoryName));
            return cat;
        }

        /// <summary>
        /// Reads the map buttons of the overseas page; each link becomes an L1 area holding its L2
        /// cities from _LoadOverseaArea. Progress runs from 50 to 100: 3 areas out of 6 list items
        /// gives 50 * 3 / 6 + 50 = 75.
        /// </summary>
        private List<SiteCategory> _LoadCategoryOversea()
        {
            List<SiteCategory> cat = new List<SiteCategory>();

            try
            {
                HtmlDocument doc = htmldoc.Get(_OverSea, "UTF-8");

                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();

                HtmlNode html = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                HtmlNodeCollection liNode = html.SelectNodes(".//ul[@id = \"map-link-btn\"]/li");

                foreach (HtmlNode node in liNode)
                {
                    HtmlNode aNode = node.SelectSingleNode("./a[@href]");

                    if (aNode != null)
                    {
                        SiteCategory c = new SiteCategory(_CategoryNodeDoc, "L1");
                        c["name"] = Velnefen.Net.HtmlDoc.Decode(aNode.InnerText);
                        // The href is relative to the overseas root, hence the slash added after
                        // _OverSea.
                        c["url"] = _OverSea + "/" + Velnefen.Net.HtmlDoc.Decode(aNode.Attributes["href"].Value);

                        List<SiteCategory> children = _LoadOverseaArea(c["url"]);

                        foreach (SiteCategory m in children)
                        {
                            c.AppendChild(m);
                        }
                        cat.Add(c);

                        ProgressChanged(50d * cat.Count / liNode.Count + 50d);
                    }
                }
            }
            catch (Exception)
            {
            }
            cat.Sort(new Comparison<SiteCategory>(CompareByCategoryName));
            return cat;
        }

        /// <summary>
        /// Recursive walk of a Japanese area page. Items with class s12_66b are sub areas with
        /// their own page; they are loaded at level + 1 and given no url. Items with class s12_66
        /// are leaves whose url is a search for their area code. Recursion stops on a page without
        /// s12_66b items, and children found before an exception are still returned.
        /// </summary>
        private List<SiteCategory> _LoadJpArea(string url, int level = 2)
        {
            List<SiteCategory> cat = new List<SiteCategory>();

            try
            {
                HtmlDocument doc = htmldoc.Get(url, "UTF-8");

                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();

                HtmlNode html = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                HtmlNodeCollection nodes = html.SelectNodes(".//li[@class = \"s12_66b\"]");

                if (nodes != null)
                {
                    foreach (HtmlNode aNode in from p in nodes
                                               select p.SelectSingleNode(".//a[@href]"))
                    {
                        SiteCategory c = new SiteCategory(_CategoryNodeDoc, "L" + level.ToString());
                        c["name"] = Velnefen.Net.HtmlDoc.Decode(aNode.InnerText);
                        List<SiteCategory> children = _LoadJpArea(Site + aNode.Attributes["href"].Value, level + 1);

                        foreach (SiteCategory m in children)
                        {
                            c.AppendChild(m);
                        }
                        cat.Add(c);
                    }
                }

                HtmlNode[] leaves = html.SelectNodes(".//li[@class = \"s12_66\"]").ToArray();

                foreach (HtmlNode node in leaves)
                {
                    HtmlNode aNode = node.SelectSingleNode("./a[@href]");

                    if (aNode != null)
                    {
                        SiteCategory c = new SiteCategory(_CategoryNodeDoc, "L" + level.ToString());
                        c["name"] = Velnefen.Net.HtmlDoc.Decode(aNode.InnerText);


                        // The leaf href is a script call, and stripping the wrapper leaves its
                        // argument. For example, javascript:goMap('123') gives lrgCd 123, which
                        // goes into the search URL below.
                        string lrgCd = aNode.Attributes["href"].Value.Replace("javascript:goMap('", "").Replace("')", "");
                        c["url"] = string.Format("http://www.jalan.net/uw/uwp1400/uww1400.do?dateUndecided=1&lrgCd={0}&distCd=01", lrgCd);
                        
                        cat.Add(c);
                    }
                }
            }
            catch (Exception)
            {
            }

            return cat;
        }

        /// <summary>
        /// Collects the city links of one overseas area as L2 leaves whose url is Site plus the
        /// href.
        /// </summary>
        private List<SiteCategory> _LoadOverseaArea(string url)
        {
            List<SiteCategory> cat = new List<SiteCategory>();

            try
            {
                HtmlDocument doc = htmldoc.Get(url, "UTF-8");

                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();

                HtmlNode html = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                HtmlNode[] nodes = html.SelectNodes(".//div[@class = \"area-link-text\"]/ul/li").ToArray();

                foreach (HtmlNode node in nodes)
                {
                    HtmlNode aNode = node.SelectSingleNode("./a[@href]");

                    if (aNode != null)
                    {
                        SiteCategory c = new SiteCategory(_CategoryNodeDoc, "L2");
                        c["name"] = Velnefen.Net.HtmlDoc.Decode(aNode.InnerText);
                        c["url"] = Site + Velnefen.Net.HtmlDoc.Decode(aNode.Attributes["href"].Value);

                        cat.Add(c);
                    }
                }
            }
            catch (Exception)
            {
            }
            return cat;
        }

        /// <summary>
        /// The first page is always kept. Each following page is kept only while its url is
        /// non-empty and _GetResultNum finds both result rows and a hit count above zero on it, so
        /// an empty or failed page ends the list.
        /// </summary>
        public override List<Record> Scrap(SiteCategory category)
        {
            List<SiteCategory> pages = new List<SiteCategory>();

            SiteCategory p = new SiteCategory(category.Clone());

            int count;
                        // A kept page is fetched by _GetResultNum in the loop condition, again by
                        // _GetNextPageUrl to find its successor, and once more by _GetResult.
                        do
            {
                pages.Add(p);

                p = _GetNextPageUrl(p);
            }
            while (!p["url"].Equals(string.Empty) && _GetResultNum(p, out count).Count > 0 && count > 0); 

            return _GetResult(pages);
        }

        /// <summary>
        /// Fetches the page and builds the next one as a new L0 node carrying url, referer and, on
        /// form-driven result lists, cacheInfo. Pages with cacheInfo are reloaded by POST in
        /// Shift-JIS, others by GET in UTF-8. When no 次へ link with an href exists, First throws,
        /// the catch swallows it, and the node is returned without its url set, which Scrap's loop
        /// reads as the end.
        /// </summary>
        private SiteCategory _GetNextPageUrl(SiteCategory page)
        {
            string nextUrl = string.Empty;
            string url = page["url"];

            SiteCategory p = new SiteCategory(_CategoryNodeDoc, "L0");

            try
            {
                // url is passed by ref, so the referer and the idx replacement below use whatever
                // value Post4Html leaves in it.
                HtmlDocument doc = page["cacheInfo"].Equals(string.Empty) ? htmldoc.Get(url, "UTF-8") : htmldoc.Post4Html(ref url, page["referer"], "cacheInfo=" + page["cacheInfo"], "Shift-JIS");

                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();

                HtmlNode html = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                HtmlNode cacheInfo = html.SelectSingleNode("//input[@name = \"cacheInfo\" and @value]");
                string postStr = string.Empty;
                if (cacheInfo != null)
                {
                    // Percent signs are escaped as %25 so the value survives being sent back as
                    // form data.
                    p["cacheInfo"] = cacheInfo.Attributes["value"].Value.Replace("%", "%25");

                    HtmlNode stayYear = html.SelectSingleNode("//input[@name = \"stayYear\" and @value]");
                    HtmlNode stayMonth = html.SelectSingleNode("//input[@name = \"stayMonth\" and @value]");
                    HtmlNode stayDay = html.SelectSingleNode("//input[@name = \"stayDay\" and @value]");
                    HtmlNode stayCount = html.SelectSingleNode("//input[@name = \"stayCount\" and @value]");
                    HtmlNode roomCrackE = html.SelectSingleNode("//input[@name = \"roomCrackE\" and @value]");
                    HtmlNode rootCd = html.SelectSingleNode("//input[@name = \"rootCd\" and @value]");
                    HtmlNode screenId = html.SelectSingleNode("//input[@name = \"screenId\" and @value]");

                    // These hidden fields are read only when cacheInfo exists, and each must then
                    // be present; otherwise the dereference throws and no next page is returned.
                    postStr = string.Format("stayYear={0}&stayMonth={1}&stayDay={2}&stayCount={3}&roomCrackE={4}&rootCd={5}&screenId={6}",
                       stayYear.Attributes["value"].Value,
                       stayMonth.Attributes["value"].Value,
                       stayDay.Attributes["value"].Value,
                       stayCount.Attributes["value"].Value,
                       roomCrackE.Attributes["value"].Value,
                       rootCd.Attributes["value"].Value,
                       screenId.Attributes["value"].Value
                    );
                }


                HtmlNode node = html.SelectNodes(".//a").First(node0 => node0.InnerText.Equals("次へ") && node0.Attributes.Contains("href"));

                if (node != null)
                {


                    nextUrl = node.Attributes["href"].Value;

                    // With onclick, the real target is the page index in selectPage('n'). An
                    // existing idx= in the current url is replaced, so ...&idx=30 with
                    // selectPage('60'); gives ...&idx=60. Otherwise idx is appended, and
                    // form-driven lists also carry the hidden fields and vosFlg=6.
                    if (node.Attributes.Contains("onclick"))
                    {
                        string nextIdx = node.Attributes["onclick"].Value.Replace("javascript:selectPage('", "").Replace("');", "");


                        Regex regex = new Regex("idx=[0-9]*");
                        Match m = regex.Match(url);
                        if (m.Success)
                        {
                            nextUrl = url.Replace(m.Value, string.Format("idx={0}", nextIdx));
                        }
                        else if (p["cacheInfo"].Equals(string.Empty))
                            nextUrl = string.Format("{0}&idx={1}", url, nextIdx);
                        else
                        {
                            nextUrl = string.Format("{0}&idx={1}&{2}&vosFlg=6", url, nextIdx, postStr);
                        }
                        Trace.WriteLine(nextUrl, node.Attributes["onclick"].Value);
                        p["url"] = nextUrl;
                        p["referer"] = url;
                    }
                    else
                    {
                        // Without onclick, the href is a site-relative link.
                        nextUrl = Site + Velnefen.Net.HtmlDoc.Decode(nextUrl);
                        Trace.WriteLine(nextUrl);
                        p["url"] = nextUrl;
                        p["referer"] = url;
                    }
                    
                }
            }
            catch (Exception)
            {
            }

            return p;
        }

        /// <summary>
        /// Parses the pages in parallel, at most MaxDegreeOfParallelism at a time, fetching each
        /// one again. Every result row becomes a JalanRecord that reads its brief from the row,
        /// then loads the hotel page. Only rows whose brief succeeds are kept and reported, and
        /// records land in _list in completion order, not page order.
        /// </summary>
        private List<Record> _GetResult(List<SiteCategory> pages)
        {
            List<Record> _list = new List<Record>();

            Parallel.ForEach(pages, new ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelism }, page =>
            {
                int count;
                List<HtmlNode> htmlRecords = _GetResultNum(page,out count);

                if (htmlRecords.Count > 0)
                {

                    foreach (HtmlNode node in htmlRecords)
                    {
                        using (JalanRecord record = new JalanRecord(this, _area))
                        {
                            if (record.GetBrief(node))
                            {
                                record.RefreshDetails();
                                // List<T> is not thread-safe, so adds from the parallel workers
                                // are serialized.
                                lock (_list)
                                {
                                    _list.Add(record);
                                }
                                ProgressChanged(new SearchEventArgs() { Product = record });
                            }
                        }

                    }
                }
            });

            return _list;
        }

        /// <summary>
        /// Loads the page and returns its result-body rows only if the hit-count span parses as an
        /// integer, which is also handed back through count. page["count"] records how many rows
        /// this one page held. On a failure the list is empty, while count keeps any value already
        /// parsed.
        /// </summary>
        private List<HtmlNode> _GetResultNum(SiteCategory page, out int count)
        {
            count = 0;

            string url = page["url"];

            List<HtmlNode> list = new List<HtmlNode>();

            try
            {
                HtmlDocument doc = page["cacheInfo"].Equals(string.Empty) ? htmldoc.Get(url, "UTF-8") : htmldoc.Post4Html(ref url, page["referer"], "cacheInfo=" + page["cacheInfo"], "Shift-JIS");

                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();

                HtmlNode html = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                // The class value includes a trailing space, and XPath equality matches it
                // exactly.
                HtmlNode span = html.SelectSingleNode(".//span[@class = \"s16_F60b \"]");

                if (span != null)
                {
                    if (int.TryParse(span.InnerText, out count))
                    {
                        list.AddRange(html.SelectNodes(".//div[@class = \"result-body\"]"));

                        page["count"] = list.Count.ToString();

                        Trace.WriteLine(page["url"], string.Format("cnt:{0}", page["count"]));
                    }
                }
            }
            catch (Exception)
            {
            }

            return list;
        }
    }
}
