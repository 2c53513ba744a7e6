/*
 * Scrapes a music store site into a three-level category tree and into product records.
 * LoadCategory reads the home page's image-map menu, and for each top-level area,
 * _loadCategoryArea and _loadCategorySinger descend into the area's page and then into each
 * sub-category page, building L0, L1 and L2 SiteCategory nodes that hold name, url and sometimes
 * post fields. Scrap takes one such category and expands it into L3 page entries through
 * _GetResultNum, which follows letter indexes and uses _pageList for pagers. It then fetches those
 * pages in parallel and turns product thumbnail links into _5MusicRecord objects. Do looks up a
 * single product by its cdno, and _5MusicColumn supplies the fixed maps from link targets and
 * image paths to display names and sort order. Fetch and parse failures are caught inside each
 * method, so they give fewer, empty or null results instead of an exception.
 */
namespace Velnefen.Search._5Music
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System.Web;
    using System.Xml;

    using Velnefen.Net;
    using Velnefen.Search.HtmlParser;
    using HtmlNodeType = HtmlAgilityPack.HtmlNodeType;

    /// <summary>
    /// Concrete Search for one store; htmldoc, _CategoryNodeDoc, _Category, _header and the
    /// progress callbacks are inherited from Search, and MaxDegreeOfParallelism caps every
    /// Parallel.ForEach below.
    /// </summary>
    public class _5Music : Search
    {
        /// <summary>
        /// Shared lookup tables that the parallel loop bodies only read.
        /// </summary>
        private _5MusicColumn _columnKey = new _5MusicColumn();
        public _5Music()
            : base()
        {
            // Relative hrefs are appended straight to Site throughout, so it keeps its trailing
            // slash.
            this.Site = "http://www.5music.com.tw/";
            // File name passed to CategoryExportXml when the 5Music Xml setting is True.
            this.Xml = "5music.xml";
            // Each parallel loop takes the smaller of this cap and its item count, so a category
            // with 3 pages runs on at most 3 workers.
            this.MaxDegreeOfParallelism = 16;
            this.Encoding = "UTF-8";
            // Fourteen column titles for the records this search produces, from the CD number
            // through price, image, description and track list to the URL.
            this._header = new List<String> { "CD編號", "cdno", "藝人/團體", "專輯名稱", "音樂類型", "發行公司/日期", "製作公司", "內含片數", "價格", "BUYIT有無", "Image", "説明", "曲目", "URL" };
        }
        /// <summary>
        /// Builds the top-level categories one per mapped menu area, filling each with its sub-tree
        /// in parallel, then sorts them and stores them in _Category.
        /// </summary>
        public override Boolean LoadCategory()
        {
            this.NewRequst();
            String url = this.Site;
            List<SiteCategory> dir = new List<SiteCategory>();
            try
            {
                HtmlDocument doc = this.htmldoc.Get(ref url, this.Encoding);
                // A missing document becomes an exception so that the catch below ends the load
                // and keeps whatever categories were already collected.
                if (null == doc || null == doc.DocumentNode) { throw new Exception(); }
                HtmlNode root = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                //category will use <area shape="rect" href="...">
                HtmlNodeCollection columns = root.SelectNodes(".//map[@name = \"menumap2\"]/area[@shape = \"rect\"]");
                // SelectNodes gives null when the menu map is absent; columns.Count then throws,
                // and the catch leaves dir empty.
                Parallel.ForEach(columns, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(this.MaxDegreeOfParallelism, columns.Count) }, area =>
                {
                    // Only areas whose href maps to a non-empty name become categories; for
                    // example cdmuscd11.asp?mut=F yields 日語, while an href not in the table yields
                    // an empty string and is skipped.
                    if (this._columnKey[area.Attributes["href"].Value].Length > 0)
                    {
                        SiteCategory cur = new SiteCategory(this._CategoryNodeDoc, "L0");
                        cur["name"] = this._columnKey[area.Attributes["href"].Value];
                        cur["url"] = HtmlDoc.Decode(this.Site + area.Attributes["href"].Value.Trim());
                        // Sort key taken from _columnIndex: 日語 gives "1", and a name missing there
                        // gives "18" (17 entries plus one), so it sorts last.
                        cur["index"] = this._columnKey.Index(cur["name"]).ToString();
                        // Fetches the area's page and returns its L1 children, some of which
                        // already hold L2 children.
                        List<SiteCategory> subs = this._loadCategoryArea(area);
                        foreach (SiteCategory sub in subs)
                        {
                            cur.AppendChild(sub);
                        }
                        // A top-level column whose page yields no sub-categories is dropped.
                        if (cur.ChildNodes.Count > 0)
                        {
                            // dir is shared by all workers, so the add and the count read for
                            // progress both happen under the lock.
                            lock (dir)
                            {
                                dir.Add(cur);
                                // Progress is the share of all map areas finished: 5 of 20 gives
                                // 25. Unmapped or empty areas never add to dir, so the explicit
                                // 100 after the loop is what completes the bar.
                                this.ProgressChanged(100d * dir.Count / columns.Count);
                            }
                        }
                    }
                });
                this.ProgressChanged(100d);
            }
            catch (Exception) { }
            //sort by index
            dir.Sort(CompareByCategoryIndex);
            // Workers finish in arbitrary order, which is why dir is sorted by index before the
            // nodes are stored.
            this._Category.Add(dir.ToArray());
            // Export runs only when the setting value is exactly the string True.
            if (Search._setting["5Music", "Xml"].Equals("True"))
            {
                this.CategoryExportXml(this.Xml);
            }
            // Returns true even when the fetch failed and no category was found.
            return true;
        }
        /// <summary>
        /// Compares the integer index fields: x at 3 against y at 5 gives -1. Equal indexes give 1,
        /// never 0. Int32.Parse throws on a non-numeric index, and LoadCategory writes only
        /// integers there.
        /// </summary>
        protected int CompareByCategoryIndex(SiteCategory x, SiteCategory y)
        {
            string v0 = x["index"];
            string v1 = y["index"];
            if (Int32.Parse(v0) >= Int32.Parse(v1))
            {
                return 1;
            }
            return -1;
        }
        /// <summary>
        /// Returns every product found on all pages of one category, fetching the pages
        /// concurrently.
        /// </summary>
        public override List<Record> Scrap(SiteCategory category)
        {
            List<Record> _list = new List<Record>();
            List<SiteCategory> pageList;
            // Expands the category into L3 page entries. Its boolean result is not needed here,
            // because an empty pageList already means there is nothing to fetch.
            this._GetResultNum(category, out pageList);
            if (pageList.Count == 0) { return _list; }
            // Records are added as pages complete, so their order in the result does not follow
            // page order.
            Parallel.ForEach(pageList, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(this.MaxDegreeOfParallelism, pageList.Count) }, page =>
            {
                String url = page["url"];
                //HTMLDoc.Post 後, url 會被覆蓋
                try
                {
                    // needPostRsq picks a POST with the page's stored body; otherwise a plain GET
                    // is sent.
                    HtmlDocument doc = page.needPostRsq ? this.htmldoc.Post4Html(ref url, "", page["post"], "UTF-8") : this.htmldoc.Get(url, "UTF-8");
                    if (null == doc || null == doc.DocumentNode) { throw new Exception(); }
                    HtmlNode root = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                    // Product links are anchors whose href carries cdno=; only those wrapping an
                    // img are taken, so text-only links to products are ignored.
                    HtmlNodeCollection links = root.SelectNodes(".//a[contains (@href, \"cdno=\") ]");
                    if (null != links)
                    {
                        foreach (HtmlNode l in links)
                        {
                            if (null != l.SelectSingleNode("./img[@src]"))
                            {
                                _5MusicRecord data = new _5MusicRecord(this);
                                // RefreshDetails runs only after GetBrief succeeds, and it runs
                                // outside the lock, so workers do not wait on each other during
                                // it.
                                if (data.GetBrief(l))
                                {
                                    data.RefreshDetails();
                                    lock (_list)
                                    {
                                        _list.Add(data);
                                    }
                                    // Each record is reported as soon as it is built, together
                                    // with a progress value of 0.
                                    this.ProgressChanged(0, data);
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            });
            // A page that fails is skipped, and records from the other pages are still returned.
            return _list;
        }
        public override List<Record> Do(Condition cond)
        {
            // Only the first key of the condition is used, as the cdno query value.
            String url = @"http://www.5music.com.tw/CDList-C.asp?cdno=" + cond.Keys[0];
            _5MusicRecord data = null;
            try
            {
                HtmlDocument doc = this.htmldoc.Get(url, "UTF-8");
                if (null == doc || null == doc.DocumentNode) { throw new Exception(); }
                // A document whose whole markup is exactly 無此CD資料 (no data for this CD) counts as
                // not found and leaves data null.
                if (!doc.DocumentNode.OuterHtml.Equals("無此CD資料"))
                {
                    HtmlNode root = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                    data = new _5MusicRecord(this);
                    // GetBrief receives the product URL here, whereas Scrap passes it a listing
                    // link node.
                    if (data.GetBrief(url))
                    {
                        data.RefreshDetails();
                        this.ProgressChanged(0, data);
                    }
                }
            }
            catch (Exception) { }
            // The result is always a one-element list: null when the fetch failed or the product
            // is unknown, otherwise the record, even if GetBrief returned false.
            return new List<Record> { data };
        }
        /// <summary>
        /// Fetches a category page and fills pageList with the L3 pages to scrape. It first
        /// recurses once into letter-index pages, then looks for a pager, and falls back to the
        /// page itself.
        /// </summary>
        private Boolean _GetResultNum(SiteCategory page, out List<SiteCategory> pageList)
        {
            // Stays false only when fetching or parsing throws; every path that finishes sets or
            // returns true.
            Boolean hasMore = false;
            pageList = new List<SiteCategory>();
            try
            {
                String url = page["url"];
                //HTMLDoc.Post 後, url 會被覆蓋
                HtmlDocument doc = page.needPostRsq ? this.htmldoc.Post4Html(ref url, "", page["post"], "UTF-8") : this.htmldoc.Get(url, "UTF-8");
                if (null == doc || null == doc.DocumentNode) { throw new Exception(); }
                HtmlNode root = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                // The nmcut1.jpg image marks a row of initial-letter links that split the listing
                // by letter.
                HtmlNode img = root.SelectSingleNode(".//td/img[@src = \"images/nmcut1.jpg\"]"); //Letter Starts
                //有英文字母作為分頁索引且不是第2層input post
                if (null != img && !page["name"].StartsWith("Letter"))
                {
                    // The letter links are read from the node right after the image's parent cell.
                    HtmlNode sibling = img.ParentNode.NextSibling;
                    HtmlNodeCollection links = sibling.SelectNodes("./a[@href]");
                    foreach (HtmlNode l in links)
                    {
                        // Each letter becomes an entry named Letter0, Letter1 and so on by
                        // position. The Letter prefix stops the recursive call from expanding
                        // letters again, so the recursion goes only one level deep.
                        SiteCategory nextPage = new SiteCategory(this._CategoryNodeDoc, "L3");
                        nextPage["name"] = "Letter" + links.IndexOf(l);
                        nextPage["url"] = this.Site + l.Attributes["href"].Value.Trim();
                        List<SiteCategory> lst;
                        // The recursive call fetches the letter page and returns its numbered
                        // pages, or a single Page1 entry when that page has no pager.
                        if (_GetResultNum(nextPage, out lst))
                        {
                            pageList.AddRange(lst);
                        }
                    }
                    // The letter-index page itself is not added; only the pages gathered from its
                    // letters are.
                    return true;
                }
                //is post
                Boolean isPost = page.needPostRsq && !url.Contains("listartb.asp");
                // A POST page's URL is split at the first "?" into the form action and its query
                // string, and the query string becomes the prefix of each page's post body.
                // Results from listartb.asp are not split: its pages post to the same URL with the
                // category's own post body as the prefix.
                hasMore = this._pageList(doc, out pageList, isPost ? url.Substring(0, url.IndexOf("?")) : (page.needPostRsq ? url : ""), isPost ? url.Substring(url.IndexOf("?") + 1) : page["post"]);//還有其他頁則 hasMore = True
                // No pager was found, so the fetched page is the only page to scrape.
                if (!hasMore)
                {
                    SiteCategory work = new SiteCategory(this._CategoryNodeDoc, "L3");
                    work["name"] = "Page1";
                    work["url"] = url;
                    // The post body is copied only when url still equals the category URL; a URL
                    // replaced by Post4Html is stored without one.
                    if (url.Equals(page["url"])) { work["post"] = page["post"]; }
                    pageList.Add(work);
                    hasMore = true;
                }
            }
            catch (Exception) { }
            return hasMore;
        }
        /// <summary>
        /// Reads one top-level area page and returns its L1 sub-categories from three menu layouts:
        /// centered image buttons (including the hot-artist block), block_menu4 links and
        /// block_menu5 links.
        /// </summary>
        private List<SiteCategory> _loadCategoryArea(HtmlNode area)
        {
            List<SiteCategory> lst = new List<SiteCategory>();
            String url = HtmlDoc.Decode(this.Site + area.Attributes["href"].Value);
            try
            {
                HtmlDocument doc = this.htmldoc.Get(ref url, this.Encoding);
                if (null == doc || null == doc.DocumentNode) { throw new Exception(); }
                HtmlNode root = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                //follow by
                //<div align="center">
                //<a href="..."><img name="..." src="..."/></a>
                //<a href="..."><img src="..."/></a>
                HtmlNode follow = null;
                // follow records the hot-artist heading image. This loop sets it, and the
                // block_menu4 and block_menu5 loops below are limited by it, so this loop must run
                // first.
                if (null != root.SelectNodes(".//div[@align = \"center\"]"))
                {
                    foreach (HtmlNode div in root.SelectNodes(".//div[@align = \"center\"]"))
                    {
                        // A centered div holding a linked image is a sub-category button; a div
                        // with a bare image may be a section heading instead.
                        HtmlNode a = div.SelectSingleNode("./a[@href]");
                        if (null != a && null != a.SelectSingleNode("./img"))
                        {
                            try
                            {
                                HtmlNode img = a.SelectSingleNode("./img");
                                SiteCategory cur = new SiteCategory(this._CategoryNodeDoc, "L1");
                                // The name comes from _keyColumn by image path, or else from the
                                // img's name attribute. Paths mapped to an empty string, such as
                                // mn3_0.jpg, also fall back to the attribute. A missing attribute
                                // throws, and the inner catch skips only this div.
                                cur["name"] = this._columnKey[img.Attributes["src"].Value].Length > 0 ? this._columnKey[img.Attributes["src"].Value] : HtmlDoc.Decode(img.Attributes["name"].Value).Trim();
                                cur["url"] = HtmlDoc.Decode(this.Site + a.Attributes["href"].Value.Trim());
                                cur["src"] = HtmlDoc.Decode(this.Site + img.Attributes["src"].Value);
                                // menua01 and empty names are left out, which also skips the
                                // sub-category fetch for them.
                                if (!cur["name"].Equals("menua01") && cur["name"].Length > 0)
                                {
                                    // Fetches the sub-category page for its L2 entries; that page
                                    // gives none when it is a paged product listing.
                                    List<SiteCategory> subLst = this._loadCategorySinger(cur["url"]);
                                    if (subLst.Count > 0)
                                    {
                                        foreach (SiteCategory s in subLst)
                                        {
                                            cur.AppendChild(s);
                                        }
                                    }
                                    lst.Add(cur);
                                }
                            }
                            catch { }
                        }
                        else
                        {
                            //a/img/@src 須以 this._columnKey 判斷, e.g.: images/music/mn3_8.jpg
                            //super hard code
                            HtmlNode img = div.SelectSingleNode("./img[@src]");//<--- images/music/mn0_9.jpg
                            if (null != img)
                            {
                                try
                                {
                                    SiteCategory cur = new SiteCategory(this._CategoryNodeDoc, "L1");
                                    // Only the hot-artist heading image (mn3_8.jpg) is handled
                                    // here; other bare images are ignored.
                                    if (this._columnKey[img.Attributes["src"].Value].Length > 0 && null != img && this._columnKey.isHotColumn(img.Attributes["src"].Value))
                                    {
                                        follow = img;
                                        cur["name"] = this._columnKey[img.Attributes["src"].Value];//熱門藝人
                                        // Walks the element siblings after the heading div. Each
                                        // consecutive div with a link becomes an L2 child, and the
                                        // walk stops at the first element that is not such a div,
                                        // or at the end.
                                        HtmlNode sib = div.NextSibling; // <div class="block_menu1"> --> 男藝人, 女藝人, 樂團/團體...
                                        while (sib.NodeType != HtmlNodeType.Element) { sib = sib.NextSibling; }
                                        while (null != sib && "div" == sib.Name && null != sib.SelectSingleNode("./a[@href]")) {
                                            SiteCategory sub = new SiteCategory(this._CategoryNodeDoc, "L2");
                                            HtmlNode anchor = sib.SelectSingleNode("./a[@href]");
                                            sub["name"] = HtmlDoc.Decode(anchor.InnerText).Trim();
                                            sub["url"] = HtmlDoc.Decode(this.Site + anchor.Attributes["href"].Value.Trim());
                                            cur.AppendChild(sub);
                                            sib = sib.NextSibling;
                                            while (null != sib && sib.NodeType != HtmlNodeType.Element) { sib = sib.NextSibling; }
                                        }
                                        // The heading is added only when at least one link
                                        // followed it.
                                        if (cur.SubCategory.Count > 0) { lst.Add(cur); }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
                if (null != root.SelectNodes(".//div[@class = \"block_menu4\"]/a"))
                {
                    foreach (HtmlNode s in root.SelectNodes(".//div[@class = \"block_menu4\"]/a"))
                    {
                        // Menu links placed after the hot-artist heading in the source are left
                        // out; with no heading, all of them are taken. StreamPosition is the
                        // offset in the source HTML, so it compares order even across different
                        // parents.
                        if (null == follow || s.StreamPosition <= follow.StreamPosition)
                        {
                            SiteCategory cur = new SiteCategory(this._CategoryNodeDoc, "L1");
                            cur["name"] = HtmlDoc.Decode(s.InnerText).Trim();
                            cur["url"] = HtmlDoc.Decode(this.Site + s.Attributes["href"].Value.Trim());
                            // Links whose text contains 首頁 (home page) are skipped.
                            if (!cur["name"].Contains("首頁"))
                            {
                                List<SiteCategory> subLst = this._loadCategorySinger(cur["url"]);
                                if (subLst.Count > 0)
                                {
                                    foreach (SiteCategory ss in subLst)
                                    {
                                        cur.AppendChild(ss);
                                    }
                                }
                                lst.Add(cur);
                            }
                        }
                    }
                }
                // block_menu5 links become L1 entries too, but their child categories are not
                // fetched.
                if (null != root.SelectNodes(".//div[@class = \"block_menu5\"]/a"))
                {
                    foreach (HtmlNode s in root.SelectNodes(".//div[@class = \"block_menu5\"]/a"))
                    {
                        if (null == follow || s.StreamPosition <= follow.StreamPosition) {
                            SiteCategory cur = new SiteCategory(this._CategoryNodeDoc, "L1");
                            cur["name"] = HtmlDoc.Decode(s.InnerText).Trim();
                            cur["url"] = HtmlDoc.Decode(this.Site + s.Attributes["href"].Value.Trim());
                            if (!cur["name"].Contains("首頁"))
                            {
                                lst.Add(cur);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return lst;
        }

        /// <summary>
        /// Returns the L2 entries of one sub-category page. It tries three layouts in order and
        /// returns after the first that is present: listartb.asp forms, links inside font elements,
        /// then plain cell links. Any exception ends the method and returns the entries collected
        /// so far.
        /// </summary>
        private List<SiteCategory> _loadCategorySinger(String url)
        {
            List<SiteCategory> lst = new List<SiteCategory>();
            try
            {
                HtmlDocument doc = this.htmldoc.Get(ref url, this.Encoding);
                if (null == doc || null == doc.DocumentNode) { throw new Exception(); }
                List<SiteCategory> pageList;
                // The pages that _pageList finds are thrown away; only whether a pager exists
                // matters here.
                if (this._pageList(doc, out pageList))//而是分頁網頁
                {
                    return lst;
                }
                //分頁列表內容
                //後來分頁列表中仍有strong標籤, 所以此分頁列表不能用大寫字母排列法
                HtmlNodeCollection forms = doc.DocumentNode.SelectNodes(".//form[@action = \"listartb.asp\"]");
                if (null != forms)
                {
                    foreach (HtmlNode form in forms)
                    {
                        // The cells following each form are read until the first sibling that is
                        // not a td. A td without named inputs makes inputs null, so the foreach
                        // throws and the outer catch returns the entries gathered so far.
                        HtmlNode sib = form.NextSibling;
                        while (sib.NodeType != HtmlNodeType.Element) { sib = sib.NextSibling; }
                        while ("td" == sib.Name)
                        {//inputs childnodes
                            HtmlNode td = sib;
                            HtmlNodeCollection inputs = td.SelectNodes("./input[@name and @value]");
                            SiteCategory work = new SiteCategory(this._CategoryNodeDoc, "L2");
                            String inputx = string.Empty; ;
                            foreach (HtmlNode input in inputs)
                            {
                                // Appends each input as a name=value pair with the value passed
                                // through HtmlDoc.Encode; inputs named stxt and mut give a body of
                                // the form &stxt=…&mut=…, whose leading & is trimmed below.
                                inputx += "&" + input.Attributes["name"].Value + "=" + HtmlDoc.Encode(input.Attributes["value"].Value);
                                if (input.Attributes["name"].Value.Equals("stxt"))
                                {
                                    work["name"] = HtmlDoc.Decode(input.Attributes["value"].Value).Trim();
                                }
                            }
                            // Only cells that give a non-empty name, taken from the stxt input,
                            // become entries.
                            if (work["name"].Length > 0)
                            {
                                // Each entry posts its own body to listartb.asp; _GetResultNum
                                // later recognises this URL and reuses that body as the paging
                                // prefix.
                                work["url"] = HtmlDoc.Decode(this.Site + @"listartb.asp");
                                work["post"] = inputx.TrimStart(new char[] { '&' });
                                lst.Add(work);
                            }
                            sib = sib.NextSibling;
                        }
                    }
                    // Returns as soon as any listartb.asp form exists, even if no entry was built.
                    return lst;
                }
                //plain列表內容
                HtmlNodeCollection fonts = doc.DocumentNode.SelectNodes(".//td/font/a[@href]");
                // Links carrying cdno= point to products rather than categories, so they are
                // skipped.
                if (null != fonts)
                {
                    foreach (HtmlNode f in fonts)
                    {
                        SiteCategory work = new SiteCategory(this._CategoryNodeDoc, "L2");
                        work["name"] = HtmlDoc.Decode(f.InnerText).Trim();
                        if (work["name"].Length > 0 && !f.Attributes["href"].Value.Contains("cdno="))
                        {
                            work["url"] = HtmlDoc.Decode(this.Site + f.Attributes["href"].Value.Trim());
                            lst.Add(work);
                        }
                    }
                    return lst;
                }
                // Fallback for pages whose cell links are not wrapped in font elements.
                HtmlNodeCollection plain = doc.DocumentNode.SelectNodes(".//td/a[@href]");
                if (null != plain)
                {
                    foreach (HtmlNode p in plain)
                    {
                        SiteCategory work = new SiteCategory(this._CategoryNodeDoc, "L2");
                        work["name"] = HtmlDoc.Decode(p.InnerText).Trim();
                        if (work["name"].Length > 0 && !p.Attributes["href"].Value.Contains("cdno="))
                        {
                            work["url"] = HtmlDoc.Decode(this.Site + p.Attributes["href"].Value.Trim());
                            lst.Add(work);
                        }
                    }
                }
            }
            catch (Exception) { }
            return lst;
        }
        /// <summary>
        /// Recognises three pager layouts, tried in order, and fills list with one L3 entry per
        /// page. url and prefix are used only by the third, dropdown, layout, where every page
        /// posts to url. Returns whether a pager was found; when there is none, SelectNodes on the
        /// missing select throws and the catch returns false.
        /// </summary>
        private Boolean _pageList(HtmlDocument html, out List<SiteCategory> list, String url = "", String prefix = "")
        {
            Boolean success = false;
            list = new List<SiteCategory>();
            try
            {
                // First layout: a table row whose text contains 頁次, the page-number label, with
                // the page links in bold.
                HtmlNode pagePanel = html.DocumentNode.SelectSingleNode(".//tr[contains(. , \"頁次\")]");
                success = null != pagePanel;
                if (success)
                {
                    HtmlNodeCollection links = pagePanel.SelectNodes(".//b/a[@href]");
                    foreach (HtmlNode l in links)
                    {
                        SiteCategory page = new SiteCategory(this._CategoryNodeDoc, "L3");
                        // Pages are named by their position in the link list (Page0, Page1 and so
                        // on), and their GET URLs are hrefs relative to Site.
                        page["name"] = "Page" + links.IndexOf(l);
                        page["url"] = this.Site + l.Attributes["href"].Value.Trim();
                        list.Add(page);
                    }
                    return success;
                }
                // Second layout: a cell of class pages01 whose direct links are the pages.
                pagePanel = html.DocumentNode.SelectSingleNode(".//td[@class = \"pages01\"]");
                success = null != pagePanel;
                if (success)
                {
                    HtmlNodeCollection links = pagePanel.SelectNodes("./a[@href]");
                    foreach (HtmlNode l in links)
                    {
                        SiteCategory page = new SiteCategory(this._CategoryNodeDoc, "L3");
                        page["name"] = "Page" + links.IndexOf(l);
                        page["url"] = this.Site + l.Attributes["href"].Value.Trim();
                        list.Add(page);
                    }
                    return success;
                }
                // Third layout: a btselchg dropdown whose option values are page numbers.
                HtmlNode objSelect = html.DocumentNode.SelectSingleNode(".//select[@name = \"btselchg\"]");
                success = null != objSelect;
                HtmlNodeCollection options = objSelect.SelectNodes("./option[@value]");
                foreach (HtmlNode opt in options)
                {
                    SiteCategory page = new SiteCategory(this._CategoryNodeDoc, "L3");
                    page["name"] = "Page" + options.IndexOf(opt);
                    page["url"] = url;
                    // The body is the prefix plus the page number twice: prefix stxt=A with option
                    // 3 gives stxt=A&btselchg=3&page=3, and an empty prefix leaves a leading &.
                    page["post"] = prefix + "&btselchg=" + opt.Attributes["value"].Value + "&page=" + opt.Attributes["value"].Value;
                    list.Add(page);
                }
            }
            catch (Exception) { }
            return success;
        }
    }
    /// <summary>
    /// Fixed lookup tables that map link targets and menu image paths to display names, and
    /// top-level names to sort order; nothing here writes to them after construction.
    /// </summary>
    class _5MusicColumn
    {
        /// <summary>
        /// Top-level sort order, 17 names numbered 0 to 16. They must match the names _keyColumn
        /// gives for top-level hrefs, or Index falls back to 18.
        /// </summary>
        private IDictionary<String, int> _columnIndex = new Dictionary<String, int>
        {
            //等級1
            {"華語", 0},
            {"日語", 1},
            {"韓語", 2},
            {"西洋", 3},
            {"爵士", 4},
            {"台語", 5},
            {"兒童音樂", 6},
            {"周邊商品", 7},
            {"影音舘", 8},
            {"古典舘", 9},
            {"發燒.跨界", 10},
            {"世界音樂", 11},
            {"心靈.宗教", 12},
            {"演奏系列", 13},
            {"圖書周邊", 14},
            {"黑膠唱片", 15},
            {"藍光BD", 16},
        };
        /// <summary>
        /// Maps menu hrefs and image src paths to names. The same name can come from several paths,
        /// and paths mapped to an empty string behave like unknown paths for callers that test
        /// Length.
        /// </summary>
        private IDictionary<String, String> _keyColumn = new Dictionary<String, String>
        {
            //等級1
            {"cdmuscd2.asp?mut=A", "華語"},
            {"cdmuscd.asp?mut=D", "古典舘"},
            {"cdmuscd11.asp?mut=F", "日語"},
            {"cdmuscd8.asp?mut=F", "發燒.跨界"},
            {"cdmuscd4.asp?mut=J", "韓語"},
            {"cdmus-c.asp?mut=WM", "世界音樂"},
            {"cdmuscd3.asp?mut=C", "西洋"},
            {"cdmuscdau.asp?mut=I", "心靈.宗教"},
            {"cdmuscd10j.asp?mut=D", "爵士"},
            {"cdmuscd9h.asp?mut=K", "演奏系列"},
            {"cdmus-c.asp?mut=C", "台語"},
            {"cdmus-c.asp?mut=R",	"圖書周邊"},
            {"cdmus-c.asp?mut=L", "兒童音樂"},
            {"cdmus-c.asp?mut=LP", "黑膠唱片"},
            {"cdmuscd5.asp?mut=LP", "周邊商品"},
            {"cdmuscd7.asp?mut=B", "藍光BD"},
            {"cdmuscd6.asp?mut=A", "影音舘"},
            // 2
            {"images/music/mn3_8.jpg", "熱門藝人"},
            {"images/music/mn1_3.jpg", "新貨上架"},
            {"images/music/mn1_5.jpg", "男藝人"},
            {"images/music/mn1_7.jpg", "女藝人"},
            {"images/music/mn1_9.jpg", "樂團/團體"},
            {"images/music/mn1_37.jpg", "相聲/表演藝術"},
            {"images/music/mn1_11.jpg", "電影/電視原聲帶"},
            {"images/music/mn1_15.jpg", "華語合輯"},
            {"images/music/mn1_17.jpg", "經典復刻"},
            {"images/music/mn1_19.jpg", "民歌經典"},
            {"images/music/mn1_21.jpg", "華語演唱會"},
            {"images/music/mn1_23.jpg", "華語音樂劇"},
            {"images/music/mn1_25.jpg", "粵語專輯"},
            {"images/music/mn1_27.jpg", "布袋戯"},
            {"images/music/mn1_29.jpg", "客家音樂"},
            {"images/music/mn1_31.jpg", "原住民音樂"},
            {"images/music/mn1_33.jpg", "少數民族音樂"},
            {"images/music/mn1_35.jpg", "華語DVD"},
            {"images/music/mn1_39.jpg", "XRCD/SACD/LP"},
            {"images/music/mn0_27.jpg", "藍光BD"},
            {"images/music/mn0_3.jpg", "新貨上架"},
            {"images/music/mn0_5.jpg", "歌劇"},
            {"images/music/mn0_7.jpg", "音樂劇"},
            {"images/music/mn0_9.jpg", "古典熱門作曲家"},
            {"images/music/mn0_11.jpg", "古典熱門指揮家"},
            {"images/music/mn0_13.jpg", "依曲式/樂器分類"},
            {"images/music/mn0_15.jpg", "依曲目分類"},
            {"images/music/mn0_17.jpg", "依指揮家分類"},
            {"images/music/mn0_19.jpg", "依藝人分類"},
            {"images/music/mn0_21.jpg", "來台演出藝人專區"},
            {"images/music/mn0_23.jpg", "XRCD/SACD/LP"},
            {"images/music/mn0_25.jpg", "古典DVD"},
            {"images/music/mn10_2.jpg", "男藝人"},
            {"images/music/mn10_4.jpg", "女藝人"},
            {"images/music/mn10_6.jpg", "樂團/團體"},
            {"images/music/mn10_8.jpg", "合輯"},
            {"images/music/mn10_10.jpg", "原聲帶"},
            {"images/music/mn10_12.jpg", "演唱會"},
            {"images/music/mn10_14.jpg", "日本演歌"},
            {"images/music/mn10_16.jpg", "日本DVD"},
            {"images/music/mn10_18.jpg", "明星周邊"},
            {"images/music/mn3_0.jpg", ""},
            {"images/music/mn3_11.jpg", "男藝人"},
            {"images/music/mn3_12.jpg", "女藝人"},
            {"images/music/mn3_13.jpg", "樂團/團體"},
            {"images/music/mn3_2.jpg", "合輯"},
            {"images/music/mn3_4.jpg", "韓劇OST"},
            {"images/music/mn3_10.jpg", "韓劇流行DVD"},
            {"images/music/mn2_0.jpg", ""},
            {"images/music/mn2_2.jpg", "新貨上架"},
            {"images/music/mn2_4.jpg", "依藝人字母排序"},
            {"images/music/mn2_6.jpg", "電影原聲帶/配樂"},
            {"images/music/mn2_8.jpg", "音樂劇"},
            {"images/music/mn2_10.jpg", "演唱會"},
            {"images/music/mn2_28.jpg", "法文歌曲"},
            {"images/music/mn2_30.jpg", "居爾特"},
            {"images/music/mn2_12.jpg", "舞曲"},
            {"images/music/mn2_14.jpg", "電音"},
            {"images/music/mn2_16.jpg", "沙發音樂"},
            {"images/music/mn2_18.jpg", "嘻發音樂"},
            {"images/music/mn2_20.jpg", "重金屬"},
            {"images/music/mn2_24.jpg", "西洋合輯"},
            {"images/music/mn2_26.jpg", "西洋DVD"},
            {"images/music/mn11_2.jpg", "童謠"},
            {"images/music/mn11_8.jpg", "幼教古典音樂"},
            {"images/music/mn11_16.jpg", "胎教音樂"},
        };
        /// <summary>
        /// Returns an empty string for an unknown key instead of throwing, and callers read that as
        /// "not a category".
        /// </summary>
        public String this[String key]
        {
            get
            {
                this._keyColumn.ContainsKey(key);
                return !this._keyColumn.ContainsKey(key) ? String.Empty : this._keyColumn[key];
            }
        }
        /// <summary>
        /// An unknown name gets Count + 1, which is 18, placing it after every known column when
        /// sorted.
        /// </summary>
        public Int32 Index(String key)
        {
            this._columnIndex.ContainsKey(key);
            return !this._columnIndex.ContainsKey(key) ? this._columnIndex.Keys.Count + 1 : this._columnIndex[key];
        }
        /// <summary>
        /// Exact, case-sensitive match on the single hot-artist heading image.
        /// </summary>
        public bool isHotColumn(string key)
        {
            return key.Equals("images/music/mn3_8.jpg");
        }
    }
 }
