/*
 * Builds a category tree and product records from the pages of one Japanese shopping site.
 * LoadCategory reads a genre index into L0 and L1 nodes, _LoadGenreCategory adds L2 nodes from
 * each L1 page, and the SiteCategory overload of _LoadSubCategory adds one more level beneath.
 * Division instead runs a keyword search and walks its sidebar two levels deep through the string
 * overload. Scrap goes through DoScrap and getPageList, which split a result set by price until
 * each slice fits under _MaxPage pages, and DoScrapSub then fetches each page in parallel. Every
 * fetch goes through htmldoc, _myLock guards shared lists, tree appends and progress, and
 * swallowed exceptions turn failures into partial or empty results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Velnefen.Search.HtmlParser;
using Velnefen.Net;

namespace Velnefen.Search.Rakuten
{
    /// <summary>
    /// Overrides the base category loading, division and scraping with this site's page layouts,
    /// while Do passes straight through to the base class.
    /// </summary>
    public class RakutenJp : Rakuten
    {
        /// <summary>
        /// Largest page count one listing may have before getPageList splits it into price slices.
        /// </summary>
        const int _MaxPage = 666;
        /// <summary>
        /// Keyword search template; Division puts the keywords into the sitem parameter at {0}.
        /// </summary>
        private const string _Query = "http://search.rakuten.co.jp/search/mall?v=&s=&p=&min=&max=&g=&sitem={0}&st=&nitem=";

        /// <summary>
        /// Every fetch uses Encoding except the genre index in LoadCategory, which is read as
        /// UTF-8.
        /// </summary>
        public RakutenJp() : base()
        {
            Site = "http://www.rakuten.co.jp";
            Xml = "RakutenJp.xml";
            Area = Nation.Japan;
            MaxDegreeOfParallelism = 16;
            _header = new List<string>() { "Featured Code", "Name", "URL" };
            Encoding = "euc-jp";
        }

        /// <summary>
        /// Adds the search's main categories as one array and its sub categories as a second, in
        /// that order.
        /// </summary>
        public RakutenJp(Search search) : this()
        {
            var lst = new List<SiteCategory>();
            foreach (var cat in search.MainCategories)
                lst.Add(cat);
            _Category.Add(lst.ToArray());
            var lst2 = new List<SiteCategory>();
            foreach (var cat in search.SubCategories)
                lst2.Add(cat);
            _Category.Add(lst2.ToArray());
        }

        /// <summary>
        /// Always returns true, even when the fetch fails and only an empty top-level array gets
        /// added.
        /// </summary>
        public override bool LoadCategory()
        {
            NewRequst();
            List<SiteCategory> li = new List<SiteCategory>();
            try
            {
                HtmlDocument doc = htmldoc.Get("http://event.rakuten.co.jp/genre/", "UTF-8");
                // Goes to the empty catch below, so a failed fetch leaves li empty instead of
                // propagating.
                if (doc == null || doc.DocumentNode == null) throw new Exception();
                var body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                double percentage = 0;
                // Each image with a non-empty alt whose grandparent is a td is treated as a
                // top-level genre heading, and its alt text becomes the L0 name.
                var _divImgs = body.SelectNodes(".//div/img[@alt != \"\"]").Where(i => i.ParentNode.ParentNode.Name.Equals("td"));
                foreach (var _divImg in _divImgs)
                {
                    // The heading's container element, searched below for linked images that
                    // become its L1 children.
                    var _div = _divImg.ParentNode.ParentNode;
                    SiteCategory _cat1 = new SiteCategory(_CategoryNodeDoc, "L0");
                    _cat1["name"] = _divImg.Attributes["alt"].Value;
                    HtmlNodeCollection _aImgs = _div.SelectNodes(".//a/img[@alt != \"\"]");
                    // Each linked image becomes an L1 node, and its link is loaded concurrently,
                    // capped at the smaller of MaxDegreeOfParallelism and the image count.
                    Parallel.ForEach(_aImgs, new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(MaxDegreeOfParallelism, _aImgs.Count) }, (_img) =>
                    {
                        SiteCategory _cat2 = new SiteCategory(_CategoryNodeDoc, "L1");
                        _cat2["name"] = _img.Attributes["alt"].Value;
                        _cat2["url"] = _img.ParentNode.Attributes["href"].Value.Decode();
                        // The returned list is not used here, because _LoadGenreCategory appends
                        // its L2 nodes to _cat2 itself.
                        _LoadGenreCategory(_cat2, (delta) =>
                        {
                            lock (_myLock)
                            {
                                // Each child reports deltas summing to 100, so dividing by the
                                // image count and the heading count scales it to a share of the
                                // total. With 4 headings of 5 images each, a full report of 100
                                // adds 100/5/4 = 5.
                                percentage += delta / _aImgs.Count / _divImgs.Count();
                                ProgressChanged(percentage);
                            }
                        });
                        // The lock is needed because parallel iterations append to the same _cat1,
                        // so L1 order follows completion order rather than page order.
                        lock (_myLock) _cat1.AppendChild(_cat2);
                    });
                    li.Add(_cat1);
                }
            }
            catch (Exception) { }

            // Only this top level is sorted by name here.
            li.Sort(new Comparison<SiteCategory>(CompareByCategoryName));
            _Category.Add(li.ToArray());
            // Export happens only when the setting string is exactly "True".
            if (Search._setting["rakutenJp", "Xml"].Equals("True"))
                CategoryExportXml(Xml);
            return true;
        }

        /// <summary>
        /// Reads an L1 page's side panel and turns each linked riFtBd item into an L2 child of
        /// category, filling each one's own children through _LoadSubCategory. Returns the L2 list
        /// sorted by name, or an empty list on any failure.
        /// </summary>
        private IEnumerable<SiteCategory> _LoadGenreCategory(SiteCategory category, Action<double> report = null)
        {
            var _list = new List<SiteCategory>();
            try
            {
                string url = category["url"];
                HtmlDocument doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null) throw new Exception();
                var body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                var _div = body.SelectSingleNode(".//div[@class = \"riCmnSideBgIn\"]");
                // A page without the side panel reports its whole 100 at once, so the caller's
                // progress still reaches its share.
                if (_div == null)
                {
                    if (report != null) report(100);
                    return _list;
                }

                IEnumerable<HtmlNode> _lis = _div.SelectNodes(".//li[contains(@class, \"riFtBd\")]");
                if (_lis == null)
                {
                    if (report != null) report(100);
                    return _list;
                }

                // Items of the same class can also sit directly under the first item's
                // grandparent, outside the panel query. Union adds them and drops nodes already
                // found.
                var _grandParent = _lis.First().ParentNode.ParentNode;
                var _outerLis = _grandParent.SelectNodes("./*[contains(@class, \"riFtBd\")]");
                if (_outerLis != null) _lis = _lis.Union(_outerLis);

                Parallel.ForEach(_lis, new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(MaxDegreeOfParallelism, _lis.Count()) }, (li) =>
                {
                    var _a = li.SelectSingleNode("./a[@href]");
                    if (_a != null)
                    {
                        SiteCategory subCategory = new SiteCategory(_CategoryNodeDoc, "L2");
                        string _name = _a.InnerText.Decode();
                        subCategory["url"] = _a.Attributes["href"].Value.Decode();
                        // Removes parenthesised text from the link label, so "Books(120)" becomes
                        // the name "Books".
                        Regex rgx = new Regex(@"\([^\)]*\)");
                        Match match = rgx.Match(_name);
                        if (match.Success)
                            _name = _name.Replace(match.Value, "");
                        subCategory["name"] = _name;
                        // Level 3 with max 4 passes the level check once, so each L2 gets only L3
                        // children. Its per-item reports sum to 100 and are divided by the item
                        // count here.
                        _LoadSubCategory(subCategory, 3, 4, (delta) =>
                        {
                            report(delta / _lis.Count());
                        });
                        // Both the shared list and the shared parent need the lock, since these
                        // appends come from parallel iterations.
                        lock (_myLock) _list.Add(subCategory);
                        lock (_myLock) category.AppendChild(subCategory);
                    }
                }
                );
            }
            catch (Exception) { }

            _list.Sort(new Comparison<SiteCategory>(CompareByCategoryName));
            return _list;
        }

        /// <summary>
        /// Loads one level of children from a category page's arrow-list sidebar and appends them
        /// to category. Returns nothing when level + 1 exceeds max, so level 3 with max 4 runs and
        /// level 4 would not. It never recurses.
        /// </summary>
        private IEnumerable<SiteCategory> _LoadSubCategory(SiteCategory category, int level = 0, int max = 1, Action<double> report = null)
        {
            var _list = new List<SiteCategory>();
            if (level + 1 > max) return _list;
            try
            {
                string url = category["url"];
                HtmlDocument doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null) throw new Exception();
                var body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                var _uls = body.SelectNodes(".//ul[contains(@class, \"rsrAsideArrowLi\")]");
                // A page without the sidebar list counts as fully done for progress and yields no
                // children.
                if (_uls == null || _uls.Count() == 0)
                {
                    if (report != null) report(100);
                    return _list;
                }

                foreach (var _ul in _uls)
                {
                    // The "down" item marks the list entry for the current category, and its
                    // children are read relative to it.
                    var _down = _ul.SelectSingleNode(".//li[@class = \"down\"]");
                    if (_down != null)
                    {

                        Action<HtmlNode> _whileLoop = null;
                        IEnumerable<HtmlNode> _lis = null;
                        // In a list whose class is exactly rsrAsideArrowLi, the children sit in
                        // the next element after the down item. Otherwise they are nested inside
                        // the down item itself. In both cases only items holding a direct link are
                        // kept.
                        if (_ul.Attributes["class"].Value.Equals("rsrAsideArrowLi"))
                        {
                            var _bros = _down.NextSibling;
                            while (_bros.NodeType != HtmlNodeType.Element) _bros = _bros.NextSibling;
                            if (_bros.SelectNodes(".//li") != null)
                                _lis = _bros.SelectNodes(".//li").Where(l => l.SelectSingleNode("./a[@href]") != null);
                        }
                        else if (_down.SelectNodes(".//li") != null)
                            _lis = _down.SelectNodes(".//li").Where(l => l.SelectSingleNode("./a[@href]") != null);

                        // Leaving here ends the search at the first list with a down item, even
                        // when that item has no children.
                        if (_lis == null || _lis.Count() <= 0) break;

                        Parallel.ForEach(_lis, new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(MaxDegreeOfParallelism, _lis.Count()) }
                        , _whileLoop ?? (_whileLoop = (li =>
                        {
                            try
                            {
                                var _a = li.SelectSingleNode("./a");
                                // The node's level tag comes from the level argument, such as "L3"
                                // when called with level 3.
                                SiteCategory subCategory = new SiteCategory(_CategoryNodeDoc, "L" + level);
                                string _name = _a.InnerText.Decode();
                                subCategory["url"] = _a.Attributes["href"].Value.Decode();

                                // Full-width parentheses around digits and commas hold an item
                                // count. For "Food（1,234）", count becomes "1234" and the name
                                // becomes "Food". Without a count, only the "（⇒）" marker is
                                // removed.
                                Regex rgx = new Regex(@"（[0-9,]*）");
                                Match match = rgx.Match(_name);
                                if (match.Success)
                                {
                                    subCategory["count"] = match.Value.Replace("（", "").Replace("）", "").Replace(",", "");
                                    _name = _name.Replace(match.Value, "");
                                }
                                else
                                    _name = _name.Replace("（⇒）", "");

                                subCategory["name"] = _name;
                                lock (_myLock) _list.Add(subCategory);
                                lock (_myLock) category.AppendChild(subCategory);
                                // Each finished item reports 100 divided by the item count, so all
                                // items together report 100.
                                if (report != null) report(100.0 / _lis.Count());
                            }
                            catch (Exception) { }
                        }))
                        );
                        // Only the first list with a down item is read.
                        break;
                    }
                }
            }
            catch (Exception) { }

            // Drops null entries before sorting. The index advances only when nothing was removed
            // at that position.
            for (int i = 0; i < _list.Count; )
                if (_list[i] == null)
                    _list.RemoveAt(i);
                else
                    i++;
            _list.Sort(new Comparison<SiteCategory>(CompareByCategoryName));
            return _list;
        }

        /// <summary>
        /// Reads the direct li children of the first sidebar list on the page at url as nodes at
        /// this level. Each one is filled through the SiteCategory overload with level + 1 and the
        /// same max. From Division (level 0, max 2) this gives L0 nodes with L1 children.
        /// </summary>
        private IEnumerable<SiteCategory> _LoadSubCategory(string url, int level = 0, int max = 1, Action<double> report = null)
        {
            var _list = new List<SiteCategory>();
            if (level + 1 > max) return _list;
            try
            {
                HtmlDocument doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null) throw new Exception();
                var body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                var _uls = body.SelectNodes(".//ul[contains(@class, \"rsrAsideArrowLi\")]");
                if (_uls == null || _uls.Count() == 0)
                {
                    if (report != null) report(100);
                    return _list;
                }

                foreach (var _ul in _uls)
                {
                    Action<HtmlNode> _whileLoop = null;

                    IEnumerable<HtmlNode> _lis = _ul.SelectNodes("./li");
                    // Only the first sidebar list is used, so an empty first list ends the walk.
                    if (_lis == null || _lis.Count() <= 0) break;

                    Parallel.ForEach(_lis, new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(MaxDegreeOfParallelism, _lis.Count()) }
                    , _whileLoop ?? (_whileLoop = (li =>
                    {
                        try
                        {
                            var _a = li.SelectSingleNode("./a");
                            if (_a != null)
                            {
                                SiteCategory subCategory = new SiteCategory(_CategoryNodeDoc, "L" + level);
                                string _name = _a.InnerText.Decode();
                                subCategory["url"] = _a.Attributes["href"].Value.Decode();

                                Regex rgx = new Regex(@"（[0-9,]*）");
                                Match match = rgx.Match(_name);
                                if (match.Success)
                                {
                                    subCategory["count"] = match.Value.Replace("（", "").Replace("）", "").Replace(",", "");
                                    _name = _name.Replace(match.Value, "");
                                }
                                else
                                    _name = _name.Replace("（⇒）", "");

                                // Unlike the other overload, names are trimmed here.
                                subCategory["name"] = _name.Trim();

                                // No report is passed, so progress counts only the items at this
                                // level.
                                var innerCategories = _LoadSubCategory(subCategory, level + 1, max);
                                foreach (var innerCategory in innerCategories)
                                    subCategory.AppendChild(innerCategory);
                                // Only the shared result list needs the lock, because each
                                // subCategory is filled by the iteration that created it.
                                lock (_myLock) _list.Add(subCategory);
                                if (report != null) report(100.0 / _lis.Count());
                            }
                        }
                        catch (Exception) { }
                    }))
                    );
                    break;
                }
            }
            catch (Exception) { }

            _list.Sort(new Comparison<SiteCategory>(CompareByCategoryName));
            return _list;
        }

        public override List<Record> Do(Condition cond)
        {
            return base.Do(cond);
        }

        /// <summary>
        /// Spaces become '+' and nothing else is escaped, so "red shoes" becomes sitem=red+shoes.
        /// The result is a two-level tree of the search's sidebar categories.
        /// </summary>
        public override IEnumerable<SiteCategory> Division(string keywords, Action<double> report)
        {
            string _url = String.Format(_Query, keywords.Replace(" ", "+"));
            return _LoadSubCategory(_url, 0, 2, report);
        }

        /// <summary>
        /// Returns the total hit count and sets numberPerPage from the result box, then replaces
        /// url with the href of the next-page link. Both stay 0 when the box is missing.
        /// </summary>
        private int GetPageResultNum(ref string url, out int numberPerPage)
        {
            int _resultNum = 0;
            numberPerPage = 0;
            try
            {
                HtmlDocument doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null) throw new Exception();
                var body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                var _divResultBox = body.SelectSingleNode(".//div[@class = \"rsrDispTxtBoxRight\"]");
                if (_divResultBox != null)
                {
                    // Reads three numbers followed by 件: first item, last item and total. For
                    // "1件", "45件" and "12,345件", the total is 12345 and numberPerPage is 45 - 1 +
                    // 1 = 45.
                    Regex rgx = new Regex(@"[0-9,]*件");
                    MatchCollection mc = rgx.Matches(_divResultBox.InnerText.Decode().Replace("\n", ""));
                    if (mc.Count == 3)
                    {
                        int.TryParse(mc[2].Value.Replace("件", "").Replace(",", ""), out _resultNum);
                        int _begin, _end;
                        if (int.TryParse(mc[0].Value.Replace("件", "").Replace(",", ""), out _begin)
                            && int.TryParse(mc[1].Value.Replace("件", "").Replace(",", ""), out _end)
                            )
                            numberPerPage = _end - _begin + 1;
                    }
                }

                var _aNexts = body.SelectNodes(".//a[@href]");
                if (_aNexts != null && _aNexts.Count > 0)
                {
                    // Finds the first link whose text is 次の, digits, then 件. First throws when
                    // none exists, which lands in the catch after the counts are already set, so
                    // url is then left as it was.
                    var _aNext = _aNexts.First(i =>
                    {
                        Regex rgx = new Regex(@"次の[0-9]*件");
                        Match m = rgx.Match(i.InnerText);
                        return m.Success;
                    });
                    if (_aNext != null) url = _aNext.Attributes["href"].Value;
                }
            }
            catch (Exception) { }

            return _resultNum;
        }

        /// <summary>
        /// Appends a min/max slice to url, so url "X" with 0 and 5000000 becomes
        /// "X-min.0-max.5000000". It returns one L0 page node per slice, splitting any slice that
        /// has too many pages.
        /// </summary>
        private List<SiteCategory> getPageList(string url, int min, int max)
        {
            List<SiteCategory> li = new List<SiteCategory>();
            string _url = string.Format("{0}-min.{1}-max.{2}", url, min, max);
            int numberPerPage;
            int _resultNum = GetPageResultNum(ref _url, out numberPerPage);
            // A slice without the count box (no hits) has no pages.
            if (numberPerPage == 0) return li;
            // The page count is total / perPage + 1, so 30000 hits at 45 per page gives 667.
            // Splitting stops once the range is 100 or narrower, whatever the page count.
            if (_resultNum / numberPerPage + 1 > _MaxPage && Math.Abs(min - max) > 100)
            {
                // The upper half is queried first. The midpoint belongs to both halves, so 0 to
                // 5000000 becomes 2500000 to 5000000 and 0 to 2500000.
                li.AddRange(getPageList(url, (min + max) / 2, max));
                li.AddRange(getPageList(url, min, (min + max) / 2));
            }
            else
            {
                Trace.WriteLine(_url, string.Format("Price {0}-{1} = {2}", min, max, _resultNum));
                SiteCategory _page = new SiteCategory(_CategoryNodeDoc, "L0");
                // Stores the slice URL as rewritten by GetPageResultNum, that is, the next-page
                // link when one was found.
                _page["url"] = _url;
                _page["count"] = _resultNum.ToString();
                _page["countPerPage"] = numberPerPage.ToString();
                li.Add(_page);
            }
            return li;
        }

        /// <summary>
        /// Tries the whole result set first. Only when it exceeds the page cap does it split into
        /// price slices starting from 0 to 10000000.
        /// </summary>
        private List<SiteCategory> getPageList(string url)
        {
            List<SiteCategory> li = new List<SiteCategory>();
            int numberPerPage;
            int _resultNum = GetPageResultNum(ref url, out numberPerPage);
            // A search without the count box (no hits) has no pages.
            if (numberPerPage == 0) return li;
            if (_resultNum / numberPerPage + 1 > _MaxPage)
            {
                int max = 10000000;
                // Here url has already been replaced by the next-page link if one was found, and
                // the slices are built on that URL.
                li.AddRange(getPageList(url, max / 2, max));
                li.AddRange(getPageList(url, 0, max / 2));
            }
            else
            {
                SiteCategory _page = new SiteCategory(_CategoryNodeDoc, "L0");
                _page["url"] = url.Decode();
                _page["count"] = _resultNum.ToString();
                _page["countPerPage"] = numberPerPage.ToString();
                li.Add(_page);
            }
            return li;
        }

        /// <summary>
        /// Expands a listing into page slices and scrapes each one, merging all records. With
        /// MaxDegreeOfParallelism 16, at most 4 slices run at once.
        /// </summary>
        private List<Record> DoScrap(string url, string category = "")
        {
            var _list = new List<Record>();
            var li = getPageList(url);
            if (li.Count == 0) return _list;
            Parallel.ForEach(li, new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(li.Count(), MaxDegreeOfParallelism / 4) }, (_cat, state) =>
            {
                // These strings are always the integers written by getPageList.
                int resultNum = int.Parse(_cat["count"]);
                int numberPerPage = int.Parse(_cat["countPerPage"]);
                string _url = _cat["url"];
                // Asks for 1 + total / perPage pages, so 90 hits at 45 per page means 3 pages.
                var records = DoScrapSub(_url, 1 + resultNum / numberPerPage, category);
                lock (_myLock)
                    _list.AddRange(records);
                GC.Collect();
                // Checked after each slice finishes. Stop prevents new slices from starting, and
                // running ones complete.
                if (IsStopRequested && !state.IsStopped) state.Stop();
            });
            return _list;
        }

        /// <summary>
        /// Rewrites the page marker in the URL for each page number from 1 to pages and collects
        /// the records of every page; a URL with no recognised page marker is one page, read as it is.
        /// </summary>
        private List<Record> DoScrapSub(string url, int pages, string category = "")
        {
            var _list = new List<Record>();
            string pageTag = ""; string pageFormat = "";
            // Three URL styles are recognised: "/p=N" or "&p=N", a query string after "/?" that
            // gets "&page=2" appended, and "/p.N" or "-p.N"; pageTag is the exact text replaced
            // for each page, empty for a URL without a marker.
            Regex rgx = new Regex(@"[\/&]p=[1-9]");
            Match match = rgx.Match(url);
            if (match.Success)
            {
                pageTag = match.Value;
                if (match.Value.StartsWith("/")) pageFormat = "/p={0}";
                else pageFormat = "&p={0}";
            }
            else if (url.Contains("/?"))
            {
                // The query-string style has no marker of its own, so "&page=2" is appended and
                // then rewritten for every page, page 1 included.
                pageTag = "&page=2";
                url += pageTag;
                pageFormat = "&page={0}";
            }
            else
            {
                rgx = new Regex(@"[\/-]p\.[1-9]");
                match = rgx.Match(url);
                // Without any marker, match.Value is empty, so pageTag stays "" and the single
                // page is read from url unchanged.
                if (!match.Success)
                    pages = 1;

                pageTag = match.Value;
                if (match.Value.StartsWith("/")) pageFormat = "/p.{0}";
                else pageFormat = "-p.{0}";
            }

            // Each worker thread collects into its own list t across the pages it runs. The final
            // delegate merges each list into _list under the lock.
            Parallel.For(1, pages + 1, new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(pages, MaxDegreeOfParallelism) },
                () => { return new List<Record>(); },
                (page, loop, t) =>
                {
                    // Every occurrence of the tag is replaced, so with "/p=2" found, page 5 reads
                    // the URL with "/p=5".
                    string _url = pageTag == "" ? url : url.Replace(pageTag, string.Format(pageFormat, page));
                    try
                    {
                        Trace.WriteLine(_url);
                        HtmlDocument doc = htmldoc.Get(ref _url, Encoding);
                        if (doc == null || doc.DocumentNode == null) throw new Exception();
                        var body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                        // The first layout has one div per product. A record is kept only when
                        // both GetBrief and RefreshDetails succeed, and the stop check runs after
                        // both.
                        var _divSearchRecords = body.SelectNodes(".//div[starts-with(@class , \"rsrSResultSect clfx\")]");
                        if (_divSearchRecords != null && _divSearchRecords.Count > 0)
                        {
                            foreach (var _divSearchRecord in _divSearchRecords)
                            {
                                RakutenJpRecord record = new RakutenJpRecord(this, category);
                                if (record.GetBrief(_divSearchRecord) && record.RefreshDetails() && !loop.IsStopped)
                                {
                                    t.Add(record);
                                    ProgressChanged(new SearchEventArgs() { Product = record });
                                }
                            }
                        }
                        else
                        {
                            // Fallback layout, where each product's content sits in a
                            // proListItemCnt div inside a proSearchList div.
                            var _divSearchRecords2 = body.SelectNodes(".//div[@class = \"proSearchList\"]");
                            if (_divSearchRecords2 != null && _divSearchRecords2.Count > 0)
                            {
                                foreach (var _divSearchRecord2 in _divSearchRecords2)
                                {
                                    var _divSearchRecord = _divSearchRecord2.SelectSingleNode(".//div[@class = \"proListItemCnt\"]");
                                    if (_divSearchRecord != null)
                                    {
                                        RakutenJpRecord record = new RakutenJpRecord(this, category);
                                        if (record.GetBrief(_divSearchRecord) && record.RefreshDetails())
                                        {
                                            if (!loop.IsStopped)
                                            {
                                                t.Add(record);
                                                ProgressChanged(new SearchEventArgs() { Product = record });
                                            }
                                        }
                                        else
                                            Trace.WriteLine(record.Uri, "[Debug]");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // A failed page adds nothing, but records from earlier pages on the same
                    // thread remain in t.
                    return t;
                },
                x =>
                {
                    lock (_myLock)
                        _list.AddRange(x);
                });
            return _list;
        }

        /// <summary>
        /// The category's URL is scraped, and its name is passed on as the category of every
        /// record.
        /// </summary>
        public override List<Record> Scrap(SiteCategory category)
        {
            return DoScrap(category["url"], category["name"]);
        }
    }
}
