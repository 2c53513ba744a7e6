/*
 * Scrapes product listings and category trees from a shopping site's HTML pages and their ajax
 * variants. Category loading reads the department attribute page, then for each department builds
 * a maker list and a nested category tree parsed from embedded JSON text, and appends both sorted
 * arrays to _Category. Product scraping turns a category URL into one or more search URLs,
 * bisecting by price range when the reported total exceeds the display maximum. It then fetches
 * each URL's pages by following next-page links and parses records in parallel. The last reported
 * total (_SearchResultNum), the record lock and the category lists are instance fields, so
 * concurrent calls on one instance share them.
 */
using System;
using Velnefen;
using Velnefen.Net;
using Velnefen.Search;
using Velnefen.Search.HtmlParser;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Xml;
using System.Linq;


namespace Velnefen.Search.Rakuten
{
    /// <summary>
    /// Rakutenクラス
    /// </summary>
	public class Rakuten : Search
	{
        #region "属性"
        /// <summary>
        /// 検索結果の件数
        /// </summary>
		private int _SearchResultNum;
        /// <summary>
        /// 外部から属性～NVPを取得する
        /// </summary>
        /// <param name="attr"></param>
        /// <returns></returns>
        private string _GetAttributesUrl(string attr)
        {
            // Maps a key of _attrList to its query fragment: "Brand" gives "&attid=mfgid". An
            // unknown key gives an empty string, so callers append nothing instead of failing.
            if (_attrList.ContainsKey(attr))
            {
                return _attrList[attr];
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        ///　表示可能最大数を追加（Forever）
        ///　1000 ＊　7/4　＝1750
        /// </summary>
        private int _DisplayMaxItemNumber = 1750;
        /// <summary>
        /// SearchResultsUrl and AttributeUrl end in "?" so parameters can be appended. Callers
        /// append "&amp;sid=..." directly, which yields a "?&amp;" sequence in the URL.
        /// </summary>
        private string SearchResultsUrl = string.Empty;
        private string AttributeUrl = string.Empty;
        private string AttributeBaseUrl = string.Empty;
		private string _Query = string.Empty;
		/// <summary>
		/// _TagSearch is also the marker that _ChgSearchUrl2AjaxUrl replaces and that Scrap swaps
		/// for _TagAttr. Replace is case-sensitive, so URLs must keep this exact casing for the
		/// ajax rewrite to apply.
		/// </summary>
		private string _TagAttr = @"/SR/ShowAttributes.aspx";
		private string _TagSearch = @"/SR/SearchResults.aspx";
		/// <summary>
		/// Holds the only three keys _GetAttributesUrl can resolve. Each value is appended as-is to
		/// a URL that already has a query string.
		/// </summary>
		private IDictionary<string, string> _attrList = new Dictionary<string, string>() { { "Department", "&attid=sid" }, { "Brand", "&attid=mfgid" }, {"MarketplaceSeller", "&attid=sellerid" } };
        /// <summary>
        /// Receives the result of the background scrape started by DoAsync; the field is replaced
        /// when that task finishes.
        /// </summary>
        private List<Record> temp = new List<Record>();
        /// <summary>
        /// One lock guards several collections: the per-page record list in _ParseSearchResult and
        /// both category lists in _LoadDepartment.
        /// </summary>
        private object lock4RecordAdd = new object();
        /// <summary>
        /// Filled in parallel by _LoadDepartment: _1stCategory gets maker-based trees and
        /// _2ndCategory gets search-category trees. Each holds one L0 node per department.
        /// </summary>
        private List<SiteCategory> _1stCategory = new List<SiteCategory>();
        private List<SiteCategory> _2ndCategory = new List<SiteCategory>();
        private Stopwatch _Watch = new Stopwatch();
        #endregion

        /// <summary>
        /// Defaultの初期化を行う。
        /// </summary>
		public Rakuten()
            : base()
		{
            Site = @"http://www.rakuten.com";
            Xml = "Rakuten.xml";
            // _Query ends in "?qu=" so Division can append the keyword text directly.
            // AttributeBaseUrl adds "sort=0&pv=1"; _ChgSearchUrl2AjaxUrl strips that pair when it
            // is followed by "&".
            _Query = Site + _TagSearch + "?qu=";
            SearchResultsUrl = Site + _TagSearch + "?";
            AttributeUrl = Site + _TagAttr + "?";
            AttributeBaseUrl = AttributeUrl + "sort=0&pv=1";
            Area = Nation.UnitedStates;
            _header = new List<string>() { "Featured Code", "Name", "URL" };
		}
        public Rakuten(Search search)
            : this()
        {
            // Copies the other instance's main and sub categories into _Category as two arrays, in
            // the same order _LoadDepartment appends its maker and search trees.
            List<SiteCategory> temp = new List<SiteCategory>();
            foreach (var item in search.MainCategories)
            {
                temp.Add(item);
            }
            _Category.Add(temp.ToArray());

            List<SiteCategory> temp2 = new List<SiteCategory>();
            foreach (var item in search.SubCategories)
            {
                temp2.Add(item);
            }
            _Category.Add(temp2.ToArray());
        }
        public override bool LoadCategory()
        {
            // NewRequst is called before any fetch. The XML export runs only when the setting is
            // exactly the string "True", and it does not change the returned value.
            NewRequst();
            bool ret = _LoadDepartment();
            if (_setting["rakuten", "Xml"].Equals("True"))
            {
                CategoryExportXml(Xml);
            }
            return ret;
        }
        public override bool DoAsync(Condition cond)
        {
            // A busy instance refuses a second background scrape and returns false. Otherwise it
            // returns true at once, and the records later land in the temp field rather than being
            // returned.
            if (Status.Value == SearchStats.Busy)
            {
                return false;
            }
            else
            {
                NewRequst();
                temp.Clear();
                Task task = Task.Factory.StartNew(() =>
                {
                    // Busy is set inside the task, so it holds only while the task body runs. It
                    // returns to Idle after _GetProductListUrl completes, which swallows its own
                    // exceptions.
                    Status.Value = SearchStats.Busy;
                    string cat = cond.Category;
                    ProgressChanged(0);
                    temp = _GetProductListUrl(cat);
                    Status.Value = SearchStats.Idle;
                });
                return true;
            }
        }
        public override List<Record> Do(Condition cond)
        {
            // Synchronous counterpart of DoAsync: it runs the same price-split scrape on the
            // calling thread and returns the records.
            NewRequst();
            return _GetProductListUrl(cond.Category);
        }
        #region "解析処理"
        /// <summary>
        /// 製品検索リザルト解析(並列処理版)
        /// </summary>
        /// <param name="nodes"></param>
        /// <returns></returns>
        private IEnumerable<Record> _ParseSearchResult(string url, HtmlNodeCollection nodes)
        {
            // Records found on this page are collected here; the detail pass later removes failed
            // entries. On any exception the records gathered so far are still returned.
            List<Record> list = new List<Record>();
            int numOfSearch = 0;
            try
            {
                // Reads the total hit count from the first headerContainer div holding a
                // headerCount span. For example "12,345" becomes 12345 after the commas are
                // removed.
                foreach (var item in nodes)
                {
                    if (item.Attributes.Contains("class") && item.Attributes["class"].Value.Equals("headerContainer"))
                    {
                        if (item.SelectSingleNode(".//span") == null)
                        {
                            continue;
                        }
                        var totalnode = item.SelectSingleNode(".//span");
                        if (totalnode.Attributes.Contains("class") && totalnode.Attributes["class"].Value.Equals("headerCount"))
                        {
                            numOfSearch = int.Parse(totalnode.InnerText.Trim().Replace(",", ""));
                            break;
                        }
                    }
                }
                // A zero or missing count means an empty result page, so no product nodes are
                // read.
                if (numOfSearch == 0)
                {
                    return list.ToArray();
                }
                if (numOfSearch > _DisplayMaxItemNumber)
                {
                    Trace.WriteLine(string.Format("[Forever{0}]{1}", numOfSearch, url));
                }
                foreach (var item in nodes)
                {
                    if (item.Id != null && item.Id.Equals("ProductsContainer"))
                    {
                        // Products appear either as gridItemContainer divs or, in the list layout
                        // without images, as searchList table cells without a style attribute. The
                        // cell query is tried only when no grid items exist.
                        var productlist = item.SelectNodes(".//div").Where(sub => sub.Attributes.Contains("class") && sub.Attributes["class"].Value.Equals("gridItemContainer"));
                        if (productlist.Count() == 0)  //no-img resultはdiv要素では無い 
                        {
                            productlist = item.SelectNodes(".//td").Where(sub => sub.Attributes.Contains("class") && sub.Attributes["class"].Value.Equals("searchList") && !sub.Attributes.Contains("style"));
                        }
                        foreach (var no in productlist)
                        {
                            var newrecord = new RakutenRecord(this);
                            // Only records whose brief parse succeeds are kept. A record is
                            // skipped when another already in the list has the same Uri, so
                            // repeated listings on one page yield one record.
                            if (newrecord.GetBrief(no))    //商品の概要情報を解析する(GetProductBrief)
                            {
                                lock (lock4RecordAdd)
                                {
                                    if (list.Where(rec => rec.Uri.Equals(newrecord.Uri)).Count() == 0)
                                    {
                                        list.Add(newrecord);
                                    }
                                }
                            }
                        }
                        // Only the first ProductsContainer div is read.
                        break;
                    }
                }
                //parallel
                if (list.Count > 0)
                {
                    // Details are fetched with at most four concurrent workers, or fewer for short
                    // lists. The loop walks a snapshot array, so removing failed records from list
                    // under the lock leaves the enumeration intact.
                    Parallel.ForEach(list.ToArray(), new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(list.Count, 4) }, (rec, loopState) =>
                    {
                        if (!rec.RefreshDetails())      //商品の詳細情報を解析する(ProductDetails)
                        {
                            lock (lock4RecordAdd)
                            {
                                list.Remove(rec);
                            }
                            return;
                        }
                        // Progress is reported with the shared _SearchResultNum, the total from
                        // the last _GetPriceList call, not this page's count.
                        ProgressChanged(_SearchResultNum, rec);
                    });
                }
            }
                #region "catch"
            catch (Exception)
            {
            }
            #endregion
            return list.ToArray();
        }

        /// <summary>
        /// 最大表示可能商品数を越えた場合の解析
        /// 7/4で無理やり帳尻を合わせる
        ///　1000 ＊　7/4　＝1750
        /// </summary>
        /// <param name="url"></param>
        /// <param name="nodes"></param>
        /// <returns></returns>
        private IEnumerable<Record> _ParsePageResult(string url, HtmlNodeCollection nodes)
        {
            // Follows pagination: when this page reports any results, the Pager_next link is
            // fetched through _GetProductListUrlSub. That call parses that page and recurses
            // again, so the whole page chain is read depth-first.
            int numOfSearch = 0;
            List<Record> list = new List<Record>();
            try
            {
                foreach (var item in nodes)
                {
                    if (item.Attributes.Contains("class") && item.Attributes["class"].Value.Equals("headerContainer"))
                    {
                        if (item.SelectSingleNode(".//span") == null)
                        {
                            continue;
                        }
                        var totalnode = item.SelectSingleNode(".//span");
                        if (totalnode.Attributes.Contains("class") && totalnode.Attributes["class"].Value.Equals("headerCount"))
                        {
                            numOfSearch = int.Parse(totalnode.InnerText.Trim().Replace(",", ""));
                            break;
                        }
                    }
                }
                if (numOfSearch == 0)
                {
                    return list.ToArray();
                }
                foreach (var item in nodes)
                {
                    if (item.Attributes.Contains("class") && item.Attributes["class"].Value.Equals("pagingContainer"))
                    {
                        if (item.SelectNodes(".//a") == null)
                        {
                            continue;
                        }
                        foreach (var link in item.SelectNodes(".//a"))
                        {
                            if (link.Id != null && link.Id.Equals("Pager_next") && link.Attributes.Contains("href"))
                            {
                                // The next-page href is site-relative and HTML-encoded, so it is
                                // decoded and prefixed with Site before fetching.
                                string nextUrl = Site + HtmlDoc.Decode(link.Attributes["href"].Value);
                                list.AddRange(_GetProductListUrlSub(nextUrl));
                            }
                        }
                        // Only the first pagingContainer div is examined.
                        break;
                    }
                }
            }
                #region "catch"
            catch (Exception)
            {
            }
            #endregion

            return list.ToArray();
        }

        /// <summary>
        /// 製品一覧ページを解析し、次ページも続けて取得する
        /// </summary>
        /// <returns></returns>
        private List<Record> _GetProductListUrlSub(string url)
        {
            // Fetches one search page in its ajax form and returns its records plus those of every
            // following page. A failed fetch or a missing body yields an empty list rather than an
            // exception.
            List<Record> total = new List<Record>();
            // The search URL is rewritten to the ajax form before fetching.
            string ajax = _ChgSearchUrl2AjaxUrl(url);
            try
            {
                HtmlDocument doc = htmldoc.Get(ajax, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode bodynode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                HtmlNodeCollection divs = bodynode.SelectNodes(".//div");
                if (divs == null)
                {
                    return total;
                }
                // The result parse runs on a task, but task.Result blocks until it finishes.
                // Pagination is then parsed only after this page's records have been added.
                Task<IEnumerable<Record>> task = Task<IEnumerable<Record>>.Factory.StartNew(() =>
                {
                    return _ParseSearchResult(ajax, divs);
                });
                total.AddRange(task.Result);
                total.AddRange(_ParsePageResult(ajax, divs));
            }
            #region "catch"
            catch (Exception)
            {
            }
            #endregion
            return total;

        }
        #endregion

        /// <summary>
        /// 製品一覧URLのparallel版
        /// 一覧1ページ60　7p=420　一覧件数が最大表示件数を越える場合は、
        /// 価格帯で分割して最小単位で420件以下になる様にする
        /// </summary>
        /// <returns></returns>
        private List<Record> _GetProductListUrl(string url)
        {
            // Splits the URL into price-range URLs that each stay under the display limit. It
            // scrapes them in parallel and always ends by reporting 100 percent progress with no
            // record.
            List<Record> total = new List<Record>();
            try
            {
                #region "最大表示件数を越えた為、カテゴリから検索の場合"
                //並列処理開始
                object myLock = new object();
                // _GetPriceList also stores the URL's total in _SearchResultNum. A total of zero
                // skips scraping entirely, and the result is then empty.
                string[] lists = _GetPriceList(url);
                if (_SearchResultNum > 0)
                {
                    // Each price range's result is added to the thread-local list, which the final
                    // step merges into total under myLock.
                    Parallel.ForEach(lists, new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(4, lists.Length) },
                        () => { return new List<Record>(); },
                        (plist, loopState, n, t) =>
                    {
                        t.AddRange(_GetProductListUrlSub(plist));
                        Trace.WriteLine(string.Format("[Result:{0}]{1}", t.Count, plist));
                        return t;
                    }, (List<Record> r) =>
                    {
                        if (r.Count > 0)
                        {
                            lock (myLock)
                            {
                                total.AddRange(r);
                            }
                            GC.Collect();
                        }
                    });
                }
                #endregion
            }
            #region "catch"
            catch (Exception)
            {
            }
            #endregion

            ProgressChanged(100.0, null);
            return total;
        }

        /// <summary>
        /// 次ページが最大表示件数を越えた場合検索条件を自動フィルタリングする
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string[] _GetPriceList(string url)
        {
            // Returns the URLs to scrape. When the total is at most 1750, that is the URL itself.
            // Above 1750 it is the set of price-filtered URLs from _SetPriceFilter. If the price
            // bounds cannot be read, no URLs are returned.
            List<string> filter = new List<string>();
            var list = _GetProductListUrlResultNum(url, out _SearchResultNum);     //url:http://www.rakuten.com/sr/searchresults.aspx?cat=11
            Trace.WriteLine(string.Format("URL[{1}]:{0} ", url, _SearchResultNum));

            if (_SearchResultNum > _DisplayMaxItemNumber)
            {
                var pricelists = list.Where(div => div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("priceRangeLabels")).ToArray();
                if (pricelists.Length == 1)
                {
                    // The price range block must hold exactly two inner divs, read as the low and
                    // high bounds after removing "$". For example "$0.99" and "$450" give 0.99 and
                    // 450.
                    string[] pricelabels = pricelists[0].SelectNodes(".//div").Select(price => price.InnerText.Replace("$", "")).ToArray();     //price slider キャプション
                    if (pricelabels.Length == 2)
                    {
                        _SetPriceFilter(ref filter, url, double.Parse(pricelabels[0]), double.Parse(pricelabels[1]));
                    }
                }
            }
            else
            {
                filter.Add(url);
            }
            return filter.ToArray();
        }

        private void _SetPriceFilter(ref List<string> list, string url, double low, double high)
        {
            // Builds the price filter with three decimals and an encoded comma. For low 0 and high
            // 50 it appends "&prc=0.000%2C50.000" to the URL.
            string priceUrl = string.Format("{2}&prc={0:f3}%2C{1:f3}", low, high, url);
            int cnt;
            _GetProductListUrlResultNum(priceUrl, out cnt);
            // Each call fetches one page to learn the count for this range. A range over 1400 (0.8
            // of 1750) is halved while it is wider than 3. For example, 0–100 with 3000 hits
            // probes 0–50 (1200, kept) and 50–100 (1800). The latter splits again into 50–75 and
            // 75–100.
            if (cnt > _DisplayMaxItemNumber * 0.8)
            {
                if (Math.Abs(low - high) > 3)     //3ドル以下で10%の誤差が発生する
                {
                    _SetPriceFilter(ref list, url, low, (low + high) / 2);
                    _SetPriceFilter(ref list, url, (low + high) / 2, high);
                }
                else
                {
                    // A narrow range is kept even though its count stays above 1400, and it is
                    // traced for inspection.
                    Trace.WriteLine(string.Format("Debug:{0}:{1}", cnt, priceUrl));
                    list.Add(priceUrl);
                }
            }
            else if (cnt > 0)
            {
                list.Add(priceUrl);
            }
        }
        /// <summary>
        /// Parses a "&amp;prc=low%2Chigh" fragment such as "12.000%2C34.000" into 12 and 34.
        /// Without a match, low stays 0 and high stays double.MaxValue.
        /// </summary>
        private bool _GetPriceFilter(string url, out double low, out double high)
        {
            bool ret = false;
            low = 0;
            high = double.MaxValue;
            //&prc=12.000%2C34.000
            Regex regex = new Regex(@"[.0-9]*\%2C[.0-9]*");
            Match match = regex.Match(url);
            if (match.Success)
            {
                var value = match.Value.Split(new string[] { "%2C" }, StringSplitOptions.RemoveEmptyEntries);
                low = double.Parse(value[0]);
                high = double.Parse(value[1]);
            }
            return ret;
        }

        /// <summary>
        /// Fetches a page in its ajax form and returns all its divs, with the headerCount total in
        /// total. On a failed fetch total stays 0 and the result is null. When no headerCount span
        /// exists, total is 0 while the divs are still returned.
        /// </summary>
        private HtmlNodeCollection _GetProductListUrlResultNum(string url, out int total)
        {
            total = 0;
            HtmlNodeCollection ret = null;
            string ajax = _ChgSearchUrl2AjaxUrl(url);
            try
            {
                HtmlDocument doc = htmldoc.Get(ajax, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode bodynode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                ret = bodynode.SelectNodes(".//div");
                if (ret == null)
                    return ret;
                foreach (var div in ret)
                {
                    if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("headerContainer"))
                    {
                        if (div.SelectSingleNode(".//span") == null)
                        {
                            continue;
                        }
                        var totalnode = div.SelectSingleNode(".//span");
                        if (totalnode.Attributes.Contains("class") && totalnode.Attributes["class"].Value.Equals("headerCount"))
                        {
                            total = int.Parse(totalnode.InnerText.Trim().Replace(",", ""));
                            break;
                        }
                    }
                }
            }
            #region "catch"
            catch (Exception)
            {
            }
            #endregion
            return ret;

        }
        private string _ChgSearchUrl2AjaxUrl(string SearchUrl)
        {
            // Rewrites a search URL to its ajax endpoint and marks it with "&from=2". For example
            // "/SR/SearchResults.aspx?sort=0&pv=1&sid=5" becomes "/sr/srajax.aspx?sid=5&from=2".
            return SearchUrl.Replace(_TagSearch, "/sr/srajax.aspx").Replace("sort=0&pv=1&", "") + "&from=2";
        }

        private bool _LoadDepartment()
        {
            // Reads the department list from the attribute page filtered by the sid attribute. The
            // result maps each department name to its sid, keeping the first entry when a name
            // repeats.
            string url = AttributeBaseUrl + _GetAttributesUrl("Department");
            HtmlDocument doc = htmldoc.Get(url, "UTF-8");
            IDictionary<string, string> container = new Dictionary<string, string>();   //for parallel
            _1stCategory.Clear();
            _2ndCategory.Clear();
            _Watch.Start();
            TimeSpan elps = _Watch.Elapsed;
            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode bodynode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                foreach (var div in bodynode.SelectNodes(".//div"))
                {
                    if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("AttributeListContainer"))
                    {
                        foreach (var node in div.SelectNodes(".//a"))
                        {
                            // Anchor text has the form "Name (count)"; splitting on the
                            // parentheses leaves the name in element 0. The sid is everything
                            // after "sid=" in the href, so it assumes sid is the last parameter.
                            var category = node.InnerText.Trim().Split(new string[] { "(", ")" }, StringSplitOptions.RemoveEmptyEntries);
                            string sid = node.Attributes["href"].Value.Substring(node.Attributes["href"].Value.IndexOf("sid=")).Replace("sid=", "");
                            category[0] = HtmlDoc.Decode(category[0]);      //%26 => &
                            if (!container.ContainsKey(category[0]))
                            {
                                container.Add(category[0], sid);
                            }
                        }
                        break;
                    }
                }

                #region "2011/09/14　階層のロード並列処理"
                // Each department is handled on its own worker. It builds a maker-based L0 tree
                // from the brand attribute page and a search-based L0 tree with level-1 children.
                // Both list additions take lock4RecordAdd. A stop request ends the loop.
                Parallel.ForEach(container, new ParallelOptions() { MaxDegreeOfParallelism = container.Count }, (item, state) =>
                {
                    if (IsStopRequested)
                    {
                        state.Stop();
                        return;
                    }
                    string attributeUrl = AttributeBaseUrl + "&sid=" + item.Value + _GetAttributesUrl("Brand");
                    var category1st = new SiteCategory(_CategoryNodeDoc, "L0");
                    category1st["name"] = item.Key;
                    category1st["url"] = attributeUrl;
                    var subcategory = _LoadMakerCategory(attributeUrl);
                    foreach (var sc in subcategory)
                    {
                        category1st.AppendChild(sc);
                    }
                    lock (lock4RecordAdd)
                    {
                        _1stCategory.Add(category1st);
                    }

                    string searchResultsUrl = SearchResultsUrl + "&sid=" + item.Value;
                    var category2nd = new SiteCategory(_CategoryNodeDoc, "L0");
                    category2nd["name"] = item.Key;
                    category2nd["url"] = searchResultsUrl;
                    subcategory = _LoadSubCategory(searchResultsUrl, 1);
                    foreach (var sc in subcategory)
                    {
                        category2nd.AppendChild(sc);
                    }
                    lock (lock4RecordAdd)
                    {
                        _2ndCategory.Add(category2nd);
                    }

                    // Progress counts finished maker trees. With 3 of 12 departments done, it
                    // reports 25.
                    ProgressChanged(100.0 * _1stCategory.Count / container.Count);
                });
                #endregion
            }
            #region "catch"
            catch
            { }
            #endregion
            // Both lists are sorted by name before being stored, so their order does not depend on
            // which worker finished first. The maker tree array is added to _Category before the
            // search tree array.
            _1stCategory.Sort(CompareByCategoryName);
            _Category.Add(_1stCategory.ToArray());      //Maker Category

            _2ndCategory.Sort(CompareByCategoryName);
            _Category.Add(_2ndCategory.ToArray());      //Maker Category
            _Watch.Stop();
            // An empty department list makes this return false, even though two empty arrays have
            // still been appended to _Category.
            if (_1stCategory.Count == 0)     //Departmentの無いサイトは商品検索
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rakutenのサブカテゴリは 542530^9878^Bulldog - Division
        /// Department:1stCategory 542530
        /// Brand:2ndCategory 9878
        /// 但しBrandは、Department情報の属性から取得できず、製品一覧より取得が必要
        /// そこでCategoryBase情報を使用する
        /// </summary>
        /// <param name="url"></param>
        public override IEnumerable<SiteCategory> Category(string url)
        {
            // Any "&mfgid=..." parameter is removed before loading, so the tree is built from the
            // unfiltered category URL.
            Regex myRegex = new Regex(@"&mfgid=[^&]*");
            Match match = myRegex.Match(url);
            if (match.Success)
            {
                url = url.Replace(match.Value, "");
            }
            return _LoadDynamicCategory(url);
        }
        /// <summary>
        /// Loads one level of category nodes from the jsonContainer div of the ajax page. The nodes
        /// are tagged with the given level, and nested children come from the same JSON text. A
        /// page without exactly one such div, or a failed fetch, gives an empty list.
        /// </summary>
        private List<SiteCategory> _LoadSubCategory(string url, int level)
        {
            NewRequst();
            string ajax = _ChgSearchUrl2AjaxUrl(url);
            HtmlDocument doc = htmldoc.Get(ajax, "UTF-8");
            List<SiteCategory> ret = new List<SiteCategory>();
            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode bodynode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                HtmlNode[] target = bodynode.SelectNodes(".//div").Where(d => d.Id != null && d.Id.Equals("jsonContainer")).ToArray();
                if (target.Count() == 1)
                {
                    // The JSON text is never parsed as JSON; _ParseSubCategory matches it with a
                    // pattern that needs the id, name and count fields adjacent. Removing the "
                    // \"expanded\":1," fragment lets nodes carrying it fit that layout. Trimming
                    // the outer braces leaves the node list itself.
                    var json = target[0].InnerText.Replace(" \"expanded\":1,", "");
                    ret = _ParseSubCategory(url, json.Trim(new char[] { '{', '}' }), level).ToList();
                }
            }
            #region "catch"
            catch (Exception)
            {}
            #endregion
            return ret;
        }
        /// <summary>
        /// Works like _LoadSubCategory at level 0, but also appends each top-level node to
        /// _CategoryNodeDoc. It returns null, not an empty sequence, when the page cannot be read.
        /// </summary>
        private IEnumerable<SiteCategory> _LoadDynamicCategory(string url)
        {
            HtmlDocument doc;
            string ajax = _ChgSearchUrl2AjaxUrl(url);
            doc = htmldoc.Get(ajax, "UTF-8");
            IEnumerable<SiteCategory> ret = null;
            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode bodynode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                HtmlNode[] target = bodynode.SelectNodes(".//div").Where(d => d.Id != null && d.Id.Equals("jsonContainer")).ToArray();
                if (target.Count() == 1)
                {
                    var json = target[0].InnerText.Replace(" \"expanded\":1,", "");
                    ret = _ParseSubCategory(url, json.Trim(new char[]{'{','}'}), 0);
                    foreach (var item in ret)
                    {
                        _CategoryNodeDoc.AppendChild(item);                    
                    }
                }
            }
            #region "catch"
            catch (Exception)
            {}
            #endregion
            return ret;
        }
        private bool _ParseSubCategoryIdNameCnt(string body, out string id, out string name, out string cnt)
        {
            // Each pattern captures a quoted key and its value. Trimming quotes and splitting on
            // ':' gives the value: "\"id\":3016" yields "3016", and "\"name\":\"Bottled Ink\""
            // yields "Bottled Ink". All three fields must be present for a true result.
            Regex idRegex = new Regex("\"id\"[:0-9]*");
            Match idmatch = idRegex.Match(body);
            Regex nameRegex = new Regex("\"name\":\"[^\"]*\"");
            Match namematch = nameRegex.Match(body);
            Regex cntRegex = new Regex("\"count\"[:0-9]*");
            Match cntmatch = cntRegex.Match(body);

            id = name = cnt = string.Empty;
            if (namematch.Success && idmatch.Success && cntmatch.Success)
            {
                var ename = namematch.Value.Trim(new char[] { '"' });
                var ename2 = ename.Split(new char[] { ':' });
                var eid = idmatch.Value.Trim(new char[] { '"' });
                var eid2 = eid.Split(new char[] { ':' });
                var ecnt = cntmatch.Value.Trim(new char[] { '"' });
                var ecnt2 = ecnt.Split(new char[] { ':' });
                id = eid2[1].Trim(new char[] { '"' });
                name = ename2[1].Trim(new char[] { '"' });
                cnt = ecnt2[1];
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds category nodes from JSON text with regular expressions. The pattern requires the
        /// fields in the order id, name, count, separated by ", ". A node whose match ends in ","
        /// and is directly followed by "\"children\":" has its child array parsed recursively at
        /// level + 1. A match ending in "}" is a leaf.
        /// </summary>
        private IEnumerable<SiteCategory> _ParseSubCategory(string url, string body, int level)
        {
            List<SiteCategory> list = new List<SiteCategory>();
            //{ "count": 21243, "id": 3016, "name": "Fountain Pen Inks", "children": [{ "count": 89, "id": 16570, "name": "Bottled Ink", "children": [] },
            Regex myRegex = new Regex("\\{\"id\":[0-9]*, \"name\":\"[^\"]*\", \"count\":[0-9]*[\\},]");
            MatchCollection matches = myRegex.Matches(body);
            foreach (Match match in matches)
            {
                // Matches were taken from the original text, but consumed child arrays are removed
                // from body below. This check therefore skips nested nodes already attached to a
                // parent, so they are not added again at this level.
                if (body.Contains(match.Value))
                {
                    string cid, cname, ccnt;
                    if (match.Success && match.Value.EndsWith(",")
                        && _ParseSubCategoryIdNameCnt(match.Value, out cid, out cname, out ccnt)
                        && body.IndexOf(match.Value) == body.IndexOf(match.Value + "\"children\":"))
                    {
                        SiteCategory result = new SiteCategory(_CategoryNodeDoc, "L" + level.ToString());

                        result["name"] = cname;
                        Regex tcidRegex = new Regex(@"&tcid=[^&]*");
                        Match tcidMatch = tcidRegex.Match(url);
                        if (tcidMatch.Success)
                        {
                            // Any earlier tcid is stripped and url keeps the stripped form, so
                            // each node URL carries exactly one tcid. For example "...&tcid=7"
                            // with cid 16570 becomes "...&tcid=16570".
                            url = url.Replace(tcidMatch.Value, "");
                        }
                        result["url"] = url + "&tcid=" + cid;
                        result["id"] = cid;
                        result["count"] = ccnt;
                        string next = body.Substring(body.IndexOf(match.Value) + ((match.Value + "\"children\":").Length));

                        int endpos = 0;
                        int st = 0;
                        int en = 0;
                        // Finds the end of the child array by counting brackets until the '[' and
                        // ']' counts match. In "[{...\"children\":[]}], ..." the count balances at
                        // the second ']', so only the outer array is cut off.
                        for (int j = 0; j < next.Length; j++)
                        {
                            switch (next[j])
                            {
                                case '[':
                                    st++;
                                    break;
                                case ']':
                                    en++;
                                    break;
                            }
                            if (st == en && st != 0)
                            {
                                endpos = j + 1;
                                break;
                            }
                        }
                        next = next.Substring(0, endpos);
                        IEnumerable<SiteCategory> children = _ParseSubCategory(url, next, level + 1);
                        foreach (var item in children)
                        {
                            result.AppendChild(item);
                        }
                        list.Add(result);
                        // Removing the consumed child text from body is what makes the Contains
                        // check above skip those nested matches.
                        body = body.Replace(next, "");
                    }
                    else if (match.Success && match.Value.EndsWith("}")
                        && _ParseSubCategoryIdNameCnt(match.Value, out cid, out cname, out ccnt))
                    {
                        SiteCategory result = new SiteCategory(_CategoryNodeDoc, "L" + level.ToString());
                        result["name"] = cname;
                        Regex tcidRegex = new Regex(@"&tcid=[^&]*");
                        Match tcidMatch = tcidRegex.Match(url);
                        if (tcidMatch.Success)
                        {
                            url = url.Replace(tcidMatch.Value, "");
                        }
                        result["url"] = url + "&tcid=" + cid;
                        result["id"] = cid;
                        result["count"] = ccnt;
                        list.Add(result);
                    }
                    else
                    {
                        Trace.WriteLine("_ParseSubCategory:", match.Value);
                    }
                }
            }
            // Every added node is non-null, so this filter keeps the whole list. The list is fully
            // built before returning, so enumerating it twice gives the same nodes.
            return list.Where(sc => sc != null);
        }
        public override IEnumerable<SiteCategory> Division(string keywords, Action<double> report)
        {
            NewRequst();
            List<SiteCategory> categories = new List<SiteCategory>();
            // Spaces in the keywords become '+' for the query string. For example "fountain pen"
            // searches "qu=fountain+pen".
            string searchUrl = string.Format("{0}{1}", _Query, keywords.Replace(" ", "+"));
            var list = _LoadSubCategory(searchUrl, 0);
            foreach (SiteCategory sitecate in list)
            {
                // Progress is reported before and after each top-level category. With 4 categories
                // the values run 0, 25, 25, 50, 50, 75, 75, 100.
                if (report != null)
                    report(100.0 * categories.Count / list.Count);
                var children = _LoadSubCategory(sitecate["url"], 1);
                foreach (SiteCategory node in children)
                {
                    sitecate.AppendChild(node);
                }
                categories.Add(sitecate);
                if (report != null)
                    report(100.0 * categories.Count / list.Count);
            }
            return categories;
        }
        /// <summary>
        /// メーカーの記事一覧をロードする
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private List<SiteCategory> _LoadMakerCategory(string url)
        {
            // Collects the maker list of one attribute page. When the list has a "more" section
            // with the given inline style, each linked page inside it is fetched concurrently into
            // the shared _list. Otherwise the page's own list is read, and the nodes are returned
            // sorted by name.
            HtmlDocument doc = htmldoc.Get(url, "UTF-8");
            List<SiteCategory> _list = new List<SiteCategory>();            //Parallel
            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode bodynode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                foreach (var div in bodynode.SelectNodes(".//div"))
                {
                    if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("AttributeListContainer"))
                    {
                        //MoreButton ReRefine mode
                        bool isReRefine = false;
                        foreach (var morediv in div.SelectNodes(".//div"))
                        {
                            if (!(morediv.Attributes.Contains("style") &&
                                morediv.Attributes["style"].Value.Equals("padding-bottom:10px; width:450px")))
                            {
                                continue;
                            }

                            isReRefine = true;
                            #region "並列処理"
                            // pcnt counts the searchProductLink anchors and becomes the degree of
                            // parallelism, so each such link gets its own worker. Other anchors
                            // are visited but ignored.
                            int pcnt = 0;
                            foreach (HtmlNode tags in morediv.SelectNodes(".//a"))
                            {
                                if (tags.Attributes.Contains("class") &&
                                    tags.Attributes["class"].Value.Equals("searchProductLink"))
                                {
                                    pcnt++;
                                }
                            }
                            var nodes = morediv.SelectNodes(".//a");
                            Parallel.ForEach(nodes, new ParallelOptions() { MaxDegreeOfParallelism = pcnt }, node =>
                            {
                                if (node.Attributes.Contains("class") &&
                                    node.Attributes["class"].Value.Equals("searchProductLink"))
                                {
                                    string href = AttributeUrl + node.Attributes["href"].Value;
                                    _LoadMakerCategory(href, ref _list);
                                }
                            });
                            #endregion


                            // Only the first matching "more" section is used.
                            break;      //looping最適化　各morediv最適化　全体最適化
                        }

                        //AttributeMoreButtonがなければ、直下のattributeListを単独に解釈する
                        if (!isReRefine)
                        {
                            // Without a "more" section, the same URL is fetched again and read by
                            // the overload, which reads AttributeListContainer anchors directly.
                            _LoadMakerCategory(url, ref _list);
                        }
                    }

                    // Scanning stops at the first container that produced makers, so later
                    // containers are ignored.
                    if (_list.Count > 0)
                    {
                        break;
                    }
                }
            }
            #region "catch"
            catch (Exception)
            {
            }
            #endregion
            _list.Sort(CompareByCategoryName);
            return _list;
        }
        /// <summary>
        /// Adds one L1 node per maker linked from this page's attribute list. Only anchors whose
        /// href starts with the search path are used, and a name already in the list is skipped. It
        /// returns true whether or not anything was added.
        /// </summary>
        private bool _LoadMakerCategory(string url, ref List<SiteCategory> list)
        {
            HtmlDocument doc = htmldoc.Get(url, "UTF-8");            
            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode bodynode = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                foreach (var div in bodynode.SelectNodes(".//div"))
                {
                    if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("AttributeListContainer"))
                    {
                        foreach (var node in div.SelectNodes(".//a"))
                        {
                            if (!node.Attributes["href"].Value.StartsWith(_TagSearch))
                            {
                                continue;
                            }
                            #region "parallel"
                            var category = new string[2];
                            var data = new string[4];
                            try
                            {
                                // The last "(digits...)" group in the anchor text is the item
                                // count, and the name is the text with that group removed. For
                                // "Acme (1,234)" the count is "1,234". An anchor without such a
                                // group fails here and is skipped by the inner catch.
                                Regex myRegex = new Regex(@"\(\d.*?\)");
                                MatchCollection matches = myRegex.Matches(node.InnerText.Trim());
                                category[0] = node.InnerText.Replace(matches[matches.Count - 1].Value, "");
                                category[1] = matches[matches.Count - 1].Value.Replace("(", "").Replace(")", "");
                                // The mfgid is everything after "mfgid=" in the href, so it
                                // assumes mfgid is the last parameter.
                                string sid = node.Attributes["href"].Value.Substring(node.Attributes["href"].Value.IndexOf("mfgid=")).Replace("mfgid=", "");

                                data[0] = HtmlDoc.Decode(category[0]);      //%26 => &
                                data[1] = Site + HtmlDoc.Decode(node.Attributes["href"].Value);
                                data[2] = sid;      //mfgidの設定
                                data[3] = category[1]; //count数量の設定
                                // The parsed count is not stored; parsing it only ensures the
                                // count text is numeric, since a failure skips this maker.
                                int itemcntEx = int.Parse(category[1].Replace(",", ""));
                                // The check for a duplicate name and the add form one step under
                                // _myLock, because concurrent callers share this list.
                                lock (_myLock)
                                {
                                    if (SiteCategory.Get(list, data[0]) == null)
                                    {
                                        var category2nd = new SiteCategory(_CategoryNodeDoc, "L1");
                                        category2nd["name"] = data[0];
                                        category2nd["url"] = data[1];
                                        category2nd["mfgid"] = data[2];
                                        category2nd["count"] = data[3];
                                        list.Add(category2nd);
                                    }
                                }
                            }
                            #region "catch"
                            catch (Exception)
                            {}
                            #endregion
                            #endregion
                        }

                        break;
                    }
                }
            }
            #region "catch"
            catch (Exception)
            {}
            #endregion
            return true;
        }
        public override List<Record> Scrap(SiteCategory category)
        {
            NewRequst();
            List<Record> records = new List<Record>();
            // Attribute-page URLs yield no records. A node with children is scraped recursively,
            // so only leaf categories fetch products.
            if (category["url"].Contains(_TagAttr))
            {
                return records;
            }
            if (category.SubCategory.Count > 0)
            {
                foreach (SiteCategory classData in category.SubCategory)
                {
                    records.AddRange(Scrap(classData));
                }
            }
            else
            {
                #region "最大表示件数で得られた件数が80%以下か同一メーカーのリストであれば単独でGetProductListUrlする"
                try
                {
                    int tcount;
                    _GetProductListUrlResultNum(category["url"], out tcount);
                    // A leaf under 1400 hits (0.8 of 1750), or one already filtered by maker, is
                    // scraped directly page by page. Larger leaves are split by maker first.
                    if (tcount < _DisplayMaxItemNumber * 0.8 || category["url"].Contains("mfgid"))
                    {
                        #region "件数が少ないので普通に無い場合は普通にGetProductListUrl"
                        records.AddRange(_GetProductListUrlSub(category["url"]));
                        #endregion
                    }
                    else
                    {
                        #region "製品一覧で属性から取得できるメーカー属性でフィルタリングした製品一覧で詳細解析する"
                        //　UrlFilterでは、一カテゴリ最大件数は表示できないので
                        //　http://www.rakuten.com/sr/SearchResults.aspx?cat=1
                        //　から
                        //　http://www.rakuten.com/sr/showattributes.aspx?attid=mfgid&cat=1
                        //　といったURlに変換する 
                        string url = category["url"].ToLower();
                        url = url.Replace(_TagSearch.ToLower(), _TagAttr.ToLower() );
                        url += _GetAttributesUrl("Brand");

                        #region "MakerAttribute listを求めて再帰する"
                        // Each maker's URL then goes through the price-split scrape, so a large
                        // maker is still bisected by price.
                        var list = _LoadMakerCategory(url);
                        foreach (var item in list)
                        {
                            records.AddRange(_GetProductListUrl(item["url"]));
                        }
                        #endregion
                        #endregion
                    }
                }
                #region "catch"
                catch (Exception)
                {}
                #endregion
                #endregion
            }
            return records;
        }
	}
}
