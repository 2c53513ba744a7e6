/*
 * Builds a product-category tree for one regional marketplace site and collects the listings under
 * a category or a keyword query. Category loading goes from the all-categories page down through
 * the nested category pages. Listing collection first reads the result count. If there are too
 * many results to page through, it splits the search into price-range URLs, then fetches every
 * page of each URL in parallel and parses each offer into a deduplicated record. The filter
 * methods rewrite category URLs in place and walk the whole subtree, dropping nodes with no
 * results. Parallelism everywhere is capped by MaxDegreeOfParallelism, which the private
 * constructor derives from ExtractSpeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Diagnostics;
using System.Threading.Tasks;
using Velnefen.Search.HtmlParser;
using Velnefen.Net;

namespace Velnefen.Search.Ebay
{
    /// <summary>
    /// Search provider for the regional marketplace sites in _SiteList. Call one of the public
    /// constructors first: they set Site and the URL prefixes that every request builds on.
    /// </summary>
    public class Ebay : Search
    {
        #region Constructor
        /// <summary>
        /// Upper price bound used by _GetPriceList when the page's own minimum is not below its
        /// maximum.
        /// </summary>
        private const Double _FixedMaxValue = 100000;
        /// <summary>
        /// Same page-size parameter that CondButItNow and the category URLs append. It matches
        /// _DisplayItem.
        /// </summary>
        private const string _CntPageTag = @"&_ipg=200";
        /// <summary>
        /// Items per result page. _GetProductListUrlSub divides the result count by this to get the
        /// number of pages to request.
        /// </summary>
        private const int _DisplayItem = 200;
        /// <summary>
        /// Result count above which a query is split by price range. _SetPriceFilter keeps
        /// splitting while a range holds more than 95% of it, that is more than 9500 results.
        /// </summary>
        private const int _DisplayMaxItemNumber = 10000;
        /// <summary>
        /// Narrowest price range _SetPriceFilter will still split. A range this small or smaller is
        /// kept even if it holds more than 9500 results.
        /// </summary>
        private const Double _MinInterval = 0.200;
        /// <summary>
        /// Result count set by _GetPriceList and read by _GetProductListUrl and by the progress
        /// reports in _ParseSearchResult. It is shared by every parallel worker of the current
        /// query.
        /// </summary>
        private int _SearchResultNum = 0;
        /// <summary>
        /// Query fragment that SetFilterBuyItNow appends to a category URL. SetFilterBuyItNow looks
        /// for its LH_BIN key to tell whether the filter is already present.
        /// </summary>
        private const string CondButItNow = @"rt=nc&LH_BIN=1&_ipg=200";
        /// <summary>
        /// Root site for each supported Nation. A Nation not listed here falls back to UnitedStates
        /// in the public constructor.
        /// </summary>
        private IDictionary<Nation, string> _SiteList = new Dictionary<Nation, string>(){
            {Nation.Argentina, "http://www.mercadolibre.com.ar"},
            {Nation.Australia, "http://www.ebay.com.au"},
            {Nation.Austria, "http://www.ebay.at"},
            {Nation.Belgium, "http://www.ebay.be"},
            {Nation.Brazil, "http://www.mercadolivre.com.br"},
            {Nation.Canada, "http://www.ebay.ca"},
            {Nation.China, "http://www.ebay.com.cn"},
            {Nation.CzechRepublic, "http://www.ebay.cz"},
            {Nation.Denmark, "http://www.ebay.dk"},
            {Nation.Finland, "http://www.ebay.fi"},
            {Nation.France, "http://www.ebay.fr"},
            {Nation.Germany, "http://www.ebay.de"},
            {Nation.Greece, "http://www.ebay.gr"},
            {Nation.HongKong, "http://www.ebay.com.hk"},
            {Nation.Hungary, "http://www.ebay.hu"},
            {Nation.India, "http://www.ebay.in"},
            {Nation.Ireland, "http://www.ebay.ie"},
            {Nation.Italy, "http://www.ebay.it"},
            {Nation.Korea, "http://www.auction.co.kr/default.html"},
            {Nation.Malaysia, "http://www.ebay.com.my"},
            {Nation.Mexico, "http://www.mercadolibre.com.mx"},
            {Nation.Netherlands, "http://www.ebay.nl"},
            {Nation.NewZealand, "http://pages.ebay.com/nz"},
            {Nation.Norway, "http://www.ebay.no"},
            {Nation.Philippines, "http://www.ebay.ph"},
            {Nation.Poland, "http://www.ebay.pl"},
            {Nation.Portugal, "http://www.ebay.pt"},
            {Nation.Russia, "http://www.ebay.ru"},
            {Nation.Singapore, "http://www.ebay.com.sg"},
            {Nation.Spain, "http://www.ebay.es"},
            {Nation.Sweden, "http://www.tradera.com"},
            {Nation.Switzerland, "http://www.ebay.ch"},
            {Nation.Taiwan, "http://www.ruten.com.tw"},
            {Nation.Thailand, "http://www.ebay.co.th"},
            {Nation.Turkey, "http://www.gittigidiyor.com"},
            {Nation.UnitedStates, "http://www.ebay.com"},
            {Nation.UnitedKingdom, "http://www.ebay.co.uk"},
            {Nation.Vietnam, "http://www.ebay.vn"}
        };
        /// <summary>
        /// Page listing every top-level category. It stays empty when the object is built from
        /// another Search.
        /// </summary>
        private string AllCategoriesUrl = String.Empty;
        /// <summary>
        /// Query fragment for each location name that SetFilterLocation accepts. Keys are matched
        /// exactly and are case-sensitive.
        /// </summary>
        private static IDictionary<string, string> _Location = new Dictionary<string, string> {
            {"US Only", "&LH_PrefLoc=1"},
            {"NorthAmerica", "&LH_PrefLoc=3"},
            {"worldwide", "&LH_PrefLoc=2"}
        };
    
        /// <summary>
        /// Keyword search prefix. Do, DoAsync and Division(string) append the '+'-joined keywords
        /// to it.
        /// </summary>
        private string _Query = String.Empty;
        /// <summary>
        /// Prefix for seller pages. _ProviderExisted adds "/" and the provider name.
        /// </summary>
        private string _ProviderUrlRoot = String.Empty;
        /// <summary>
        /// Top-level categories built by _Load. The list is cleared at the start of each load.
        /// </summary>
        private List<SiteCategory> _1stCategory = new List<SiteCategory>();
        /// <summary>
        /// Times _Load. Start resumes without a reset, so the elapsed time adds up across loads.
        /// </summary>
        private Stopwatch _Watch = new Stopwatch();

        /// <summary>
        /// Shared setup for both public constructors: default site, the result column headers, and
        /// the parallel degree.
        /// </summary>
        private Ebay():base()
        {
            Area = Nation.UnitedStates;
            Site = _SiteList[Area];
            // Xml is derived here from the default site's host. The public constructor changes
            // Site but does not recompute Xml.
            Xml  = new Uri(Site).Host+".xml";
            //Setup Header
            _header = new List<string>()
            {
                "Name", 
                "Seller", 
                "Condition", 
                "Number", 
                "Image", 
                "Price", 
                "URL"
            };
            // Each speed step doubles the degree, from 1 for Tortoise to 256 for Light. A value
            // not listed leaves MaxDegreeOfParallelism as the base class set it.
            switch (ExtractSpeed)
            {
                case Speed.Tortoise:
                    MaxDegreeOfParallelism = 1;
                    break;
                case Speed.Rabbit:
                    MaxDegreeOfParallelism = 2;
                    break;
                case Speed.Horse:
                    MaxDegreeOfParallelism = 4;
                    break;
                case Speed.Panther:
                    MaxDegreeOfParallelism = 8;
                    break;
                case Speed.Car:
                    MaxDegreeOfParallelism = 16;
                    break;
                case Speed.Plan:
                    MaxDegreeOfParallelism = 32;
                    break;
                case Speed.Rocket:
                    MaxDegreeOfParallelism = 64;
                    break;
                case Speed.SpaceShip:
                    MaxDegreeOfParallelism = 128;
                    break;
                case Speed.Light:
                    MaxDegreeOfParallelism = 256;
                    break;
            }
            // Applies the same cap to HtmlDoc.request_cnt_max, so the number of concurrent
            // requests follows the chosen speed.
            HtmlDoc.request_cnt_max = MaxDegreeOfParallelism;
        }

        /// <summary>
        /// Points the search at one national site and builds the category, query and seller URL
        /// prefixes from it.
        /// </summary>
        public Ebay(Nation area = Nation.UnitedStates) : this()
        {
            Area = area;
            // Area is assigned first and then reset when the site list has no entry for it. This
            // way Site can always be read from the dictionary.
            if (!_SiteList.ContainsKey(area))
                Area = Nation.UnitedStates;
            Site = _SiteList[Area];
            AllCategoriesUrl = Site + @"/sch/allcategories/";
            _Query = Site + @"/sch/i.html?_sac=1&_nkw=";
            _ProviderUrlRoot = Site + @"/usr";
        }
        /// <summary>
        /// Builds a provider from another search's categories: the main and sub lists become two
        /// arrays in _Category. The site URL prefixes stay empty on this path.
        /// </summary>
        public Ebay(Search search) : this()
        {
            List<SiteCategory> main = new List<SiteCategory>();
            foreach (SiteCategory sc in search.MainCategories)
            {
                main.Add(sc);
            }
            _Category.Add(main.ToArray());

            List<SiteCategory> sub = new List<SiteCategory>();
            foreach (SiteCategory sc in search.SubCategories)
            {
                sub.Add(sc);
            }
            _Category.Add(sub.ToArray());
        }
        #endregion
        #region Category
        /// <summary>
        /// Starts a new request cycle and loads the full category tree. When the "Xml" setting for
        /// this site's file is "True", it also exports the tree.
        /// </summary>
        public override bool LoadCategory()
        {
            NewRequst();
            bool isSuccess = _Load();
            if(_setting[Xml, "Xml"].Equals("True"))
                CategoryExportXml(Xml);
            return isSuccess;
        }
        /// <summary>
        /// Reads the all-categories page. Each top-level block becomes an L0 node with its subtree.
        /// The nodes are sorted by name and appended to _Category as one array. Returns false when
        /// no top-level category was found.
        /// </summary>
        private bool _Load()
        {
            HtmlDocument htmlDoc = htmldoc.Get(AllCategoriesUrl, "UTF-8");
            _1stCategory.Clear();

            _Watch.Start();
            try
            {
                // A missing document is turned into an exception, so it follows the same path as a
                // parse failure: the catch below swallows it and the method goes on with whatever
                // was collected.
                if (htmlDoc == null || htmlDoc.DocumentNode == null) throw new Exception();
                HtmlNode body = htmlDoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                // Each top-level block is a paragraph whose style starts with "margin-top". Its
                // first linked anchor names the category, and its nested list items hold the
                // subcategories.
                var cat_set = body.SelectNodes("//p[starts-with(@style , \"margin-top\")]").ToArray();
                foreach (HtmlNode cat in cat_set)
                {
                    HtmlNode main = cat.SelectSingleNode("./a[@href]");
                    // A stop request ends the loop. The categories gathered so far are still
                    // sorted and stored.
                    if (IsStopRequested)
                        break;
                    if (main != null)
                    {
                        SiteCategory _MainCategory = new SiteCategory(_CategoryNodeDoc, "L0");
                        _MainCategory["name"] = HtmlDoc.Decode(main.InnerText).Trim();
                        _MainCategory["url"] = HtmlDoc.Decode(main.Attributes["href"].Value);
                        List<SiteCategory> l_cat = _LoadCategory(cat);
                        foreach (var c in l_cat)
                            _MainCategory.AppendChild(c);
                        // Progress is the count of added categories over all blocks. For example,
                        // 5 added of 20 blocks gives 25. Blocks without a link are not counted, so
                        // the last report can stay below 100.
                        _1stCategory.Add(_MainCategory);
                    }
                    //Report the 1st Level Category Progress
                    ProgressChanged(100.0d * _1stCategory.Count / cat_set.Count());
                }
            }
            catch (Exception E)
            {
            }
            // Sorted after the loop because _LoadCategory returns its children sorted but the top
            // level is filled in page order.
            _1stCategory.Sort(CompareByCategoryName);
            _Category.Add(_1stCategory.ToArray());
            _Watch.Stop();

            if (_1stCategory.Count == 0)
                return false;

            return true;
        }
        /// <summary>
        /// Turns the list items of one top-level block into L1 categories, in parallel. Each one
        /// gets its deeper levels through the ref overload at level 2.
        /// </summary>
        private List<SiteCategory> _LoadCategory(HtmlNode cat)
        {
            List<SiteCategory> _result = new List<SiteCategory>();
            if (IsStopRequested)
                return _result;

            var li_set = cat.SelectNodes(@".//ul/li");
            // A block without list items has no subcategories.
            if (li_set == null)
                return _result;
            // The parallel degree is capped by the number of list items.
            ParallelOptions par = new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(li_set.Count(), MaxDegreeOfParallelism) };
            // Items run concurrently, so _result is only changed under its lock. A failed item is
            // dropped by the empty catch and does not stop the others.
            Parallel.ForEach(li_set, par, (div) =>
            {
                if (IsStopRequested)
                    return;
                try
                {
                    // Takes the first anchor in the item that has an href. An item with no such
                    // anchor throws here and is skipped.
                    HtmlNode t_node = Enumerable.Where<HtmlNode>(div.SelectNodes(@".//a"), sub => sub.Attributes.Contains("href")).ToArray()[0];
                    // The filter and page-size query are appended so later visits to this URL
                    // already list only those listings, 200 per page.
                    string url = t_node.Attributes["href"].Value + @"?rt=nc&LH_BIN=1&_ipg=200";
                    string name = HtmlDoc.Decode(t_node.InnerText);
                    // This local hides the _Category list used by the rest of the class, only
                    // inside this lambda.
                    SiteCategory _Category = new SiteCategory(_CategoryNodeDoc, "L1");
                    _Category["name"] = name;
                    _Category["url"] = url;
                    List<SiteCategory> l_sub_cat = _LoadCategory(ref _Category, 2, null);
                    foreach (var s in l_sub_cat)
                        _Category.AppendChild(s);
                    Trace.WriteLine(_Category["url"], _Category["name"] + ":" + l_sub_cat.Count);
                    lock (_result)
                    {
                        _result.Add(_Category);
                    }
                }
                catch (Exception E)
                {
                }
            });
            _result.Sort(CompareByCategoryName);
            return _result;
        }
        /// <summary>
        /// Loads the children of category c, one page deep, starting at `level`. The ref is used
        /// because c["url"] can be rewritten to the page that is actually read. Any failure returns
        /// the children found so far, sorted by name.
        /// </summary>
        private List<SiteCategory> _LoadCategory(ref SiteCategory c, int level, Action<double> progress)
        {
            List<SiteCategory> _result = new List<SiteCategory>();
            #region Sanity Check
            string url = c["url"];
            #endregion
            try
            {
                // The first check below compares the current URL with the link in a "preferSRE"
                // block plus the same suffix. A mismatch rewrites c["url"] and calls this method
                // again.
                HtmlDocument htmlDoc = htmldoc.Get(url, "UTF-8");
                if (htmlDoc == null || htmlDoc.DocumentNode == null) throw new Exception();
                HtmlNode body = htmlDoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                //Check if exist extra display-setting
                if (body.SelectSingleNode(@".//div[@class = ""preferSRE""]") != null && body.SelectSingleNode(@".//div[@class = ""preferSRE""]/a") != null
                    && !url.Equals(body.SelectSingleNode(@".//div[@class = ""preferSRE""]/a").Attributes["href"].Value + @"?rt=nc&LH_BIN=1&_ipg=200"))
                {
                    //process without extra display-setting
                    c["url"] = body.SelectSingleNode(@".//div[@class = ""preferSRE""]/a").Attributes["href"].Value + @"?rt=nc&LH_BIN=1&_ipg=200";
                    // After the URL is switched to the plain display, the same category is loaded
                    // again. A page whose switch leads to itself is read as it is.
                    return _LoadCategory(ref c, level, progress);
                }
                //Check if exist "shop by category"
                HtmlNode hsee_all = body.SelectSingleNode(@"*[@class = ""hseeall""]/a[@href]");
                // A "see all" link replaces the URL both in c and locally, so the result scan
                // below reads that page.
                if (hsee_all != null)
                {
                    c["url"] = url = hsee_all.Attributes["href"].Value;
                }
                //Check if exist "shop by category" extra display-setting
                int dummy;
                // The page is fetched again through the count helper, and only the category group
                // containers are kept. When that helper returns null for a zero-result page, the
                // SelectNodes call throws and the catch returns an empty list.
                var displayList = _GetProductListUrlResultNum(url, out dummy).SelectNodes(@".//div").Where(d => (d.Id != null) && (d.Id.Equals("CategoriesGroupContainer")));
                // A group with a header link becomes one node at `level`. Its "cat-link" entries
                // become children at level+1. Without such entries, the header page is loaded
                // recursively. A group without a header adds its entries directly at `level`.
                foreach (HtmlNode d in displayList)
                {
                    HtmlNode name_path = d.SelectSingleNode(@"./div/a[@href]");
                    if (name_path != null)
                    {
                        // The count is the parenthesised number after the name, with the brackets
                        // trimmed. For example, "Cameras (1,234)" gives "1,234", with the comma
                        // kept. An empty "()" gives an empty string, and no match also gives an
                        // empty string.
                        Regex regex = new Regex(@"\([0-9,]*\)");
                        Match match = regex.Match(name_path.ParentNode.InnerText);
                        SiteCategory _Category = new SiteCategory(_CategoryNodeDoc, "L" + level);
                        _Category["name"] = HtmlDoc.Decode(name_path.InnerText);
                        _Category["url"] = HtmlDoc.Decode(name_path.Attributes["href"].Value);
                        _Category["count"] = match.Success ? match.Value.Trim(new char[] { '(', ')' }) : String.Empty;
                        var col_set = d.SelectNodes(@".//div[@class=""cat-link""]");
                        if (col_set != null)
                        {
                            foreach (HtmlNode col in col_set)
                            {
                                HtmlNode sub_name_path = col.SelectSingleNode(@"./a[1]");
                                if (sub_name_path != null)
                                {
                                    regex = new Regex(@"\([0-9,]*\)");
                                    match = regex.Match(sub_name_path.ParentNode.InnerText);
                                    SiteCategory _SubCategory = new SiteCategory(_CategoryNodeDoc, "L" + (level + 1));
                                    _SubCategory["name"] = HtmlDoc.Decode(sub_name_path.InnerText);
                                    _SubCategory["url"] = HtmlDoc.Decode(sub_name_path.Attributes["href"].Value);
                                    _SubCategory["count"] = match.Success ? match.Value.Trim(new char[] { '(', ')' }) : String.Empty;
                                    _Category.AppendChild(_SubCategory);
                                }
                            }
                        }
                        else
                        {
                            // Only the string overload runs here, so this deeper page is read
                            // without the display and "see all" checks above.
                            var sub_categroy_set = _LoadCategory(_Category["url"], level + 1, null);
                            foreach (var _cat in sub_categroy_set)
                                _Category.AppendChild(_cat);
                        }
                        _result.Add(_Category);
                    }
                    else
                    {
                        var col_set = d.SelectNodes(@".//div[@class=""cat-link""]");
                        if (col_set != null)
                        {
                            foreach (HtmlNode col in col_set)
                            {
                                HtmlNode sub_name_path = col.SelectSingleNode(@"./a[1]");
                                if (sub_name_path != null)
                                {
                                    Regex regex = new Regex(@"\([0-9,]*\)");
                                    Match match = regex.Match(sub_name_path.ParentNode.InnerText);
                                    SiteCategory _SubCategory = new SiteCategory(_CategoryNodeDoc, "L" + level);
                                    _SubCategory["name"] = HtmlDoc.Decode(sub_name_path.InnerText);
                                    _SubCategory["url"] = HtmlDoc.Decode(sub_name_path.Attributes["href"].Value);
                                    _SubCategory["count"] = match.Success ? match.Value.Trim(new char[] { '(', ')' }) : String.Empty;
                                    _result.Add(_SubCategory);
                                }
                            }
                        }

                    }
                    //Report the 1st Level Category Progress
                    if (progress != null)
                        progress(100.0 / displayList.Count());
                }
            }
            catch (Exception E)
            {
            }
            // Children are sorted by name before return so all levels come back in the same order.
            _result.Sort(CompareByCategoryName);
            return _result;
        }
        /// <summary>
        /// Same group parsing as the ref overload, but for a bare URL: there is no category to
        /// update and no display or "see all" checks. The Division methods start here at level 0
        /// with their progress callback.
        /// </summary>
        private List<SiteCategory> _LoadCategory(string url, int level, Action<double> progress)
        {
            List<SiteCategory> _result = new List<SiteCategory>();
            try
            {
                //Check if exist "shop by category" extra display-setting
                int dummy;
                // A zero-result page comes back as null from the count helper. The following
                // SelectNodes then throws into the catch, so such a URL yields an empty list.
                var displayList = _GetProductListUrlResultNum(url, out dummy).SelectNodes(@".//div").Where(d => (d.Id != null) && (d.Id.Equals("CategoriesGroupContainer")));
                foreach (HtmlNode d in displayList)
                {
                    HtmlNode name_path = d.SelectSingleNode(@"./div/a[@href]");
                    if (name_path != null)
                    {
                        Regex regex = new Regex(@"\([0-9,]*\)");
                        Match match = regex.Match(name_path.ParentNode.InnerText);
                        SiteCategory _Category = new SiteCategory(_CategoryNodeDoc, "L" + level);
                        _Category["name"] = HtmlDoc.Decode(name_path.InnerText);
                        _Category["url"] = HtmlDoc.Decode(name_path.Attributes["href"].Value);
                        _Category["count"] = match.Success ? match.Value.Trim(new char[] { '(', ')' }) : String.Empty;
                        var col_set = d.SelectNodes(@".//div[@class=""cat-link""]");
                        if (col_set != null)
                        {
                            foreach (HtmlNode col in col_set)
                            {
                                HtmlNode sub_name_path = col.SelectSingleNode(@"./a[1]");
                                if (sub_name_path != null)
                                {
                                    regex = new Regex(@"\([0-9,]*\)");
                                    match = regex.Match(sub_name_path.ParentNode.InnerText);
                                    SiteCategory _SubCategory = new SiteCategory(_CategoryNodeDoc, "L" + (level + 1));
                                    _SubCategory["name"] = HtmlDoc.Decode(sub_name_path.InnerText);
                                    _SubCategory["url"] = HtmlDoc.Decode(sub_name_path.Attributes["href"].Value);
                                    _SubCategory["count"] = match.Success ? match.Value.Trim(new char[] { '(', ')' }) : String.Empty;
                                    _Category.AppendChild(_SubCategory);
                                }
                            }
                        }
                        else
                        {
                            // Recursion runs through every level that has a header link but no
                            // "cat-link" entries. Each level adds one page request.
                            var sub_categroy_set = _LoadCategory(_Category["url"], level + 1, null);
                            foreach (var _cat in sub_categroy_set)
                                _Category.AppendChild(_cat);
                        }
                        _result.Add(_Category);
                    }
                    else
                    {
                        var col_set = d.SelectNodes(@".//div[@class=""cat-link""]");
                        if (col_set != null)
                        {
                            foreach (HtmlNode col in col_set)
                            {
                                HtmlNode sub_name_path = col.SelectSingleNode(@"./a[1]");
                                if (sub_name_path != null)
                                {
                                    Regex regex = new Regex(@"\([0-9,]*\)");
                                    Match match = regex.Match(sub_name_path.ParentNode.InnerText);
                                    SiteCategory _SubCategory = new SiteCategory(_CategoryNodeDoc, "L" + level);
                                    _SubCategory["name"] = HtmlDoc.Decode(sub_name_path.InnerText);
                                    _SubCategory["url"] = HtmlDoc.Decode(sub_name_path.Attributes["href"].Value);
                                    _SubCategory["count"] = match.Success ? match.Value.Trim(new char[] { '(', ')' }) : String.Empty;
                                    _result.Add(_SubCategory);
                                }
                            }
                        }
                    }
                    //Report the 1st Level Category Progress
                    if (progress != null)
                        progress(100.0 / displayList.Count());
                }
            }
            catch (Exception E)
            {
            }
            // Each progress call above passes one group's share, not a running total. For example,
            // 4 groups give four calls of 25.
            _result.Sort(CompareByCategoryName);
            return _result;
        }
        #endregion
        #region QueryPriduct
        /// <summary>
        /// Finds the "ResultSetItems" container among the given nodes and turns each offer in it
        /// into an EbayRecord, in parallel. Records whose Uri is already in the list are skipped.
        /// Any exception ends the scan and returns the records collected so far.
        /// </summary>
        private IEnumerable<Record> _ParseSearchResult(string url, HtmlNodeCollection nodes)
        {
            var r_list = new List<Record>();
            try
            {
                foreach (HtmlNode node in nodes)
                {
                    if (node.Id != null && node.Id.Equals("ResultSetItems"))
                    {
                        // Offers are looked up first as tables marked with itemprop "offers". If
                        // none are found, div elements with class "offers" are used instead.
                        var divs = node.SelectNodes(@".//table[@itemprop = ""offers""]");
                        if( divs == null)
                            divs = node.SelectNodes(@".//div[@class = ""offers""]");
                        if (divs != null && divs.Count() > 0)
                        {//初始化
                            ParallelOptions par = new ParallelOptions();
                            par.MaxDegreeOfParallelism = Math.Min(divs.Count(), MaxDegreeOfParallelism);
                            Parallel.ForEach<HtmlNode>(divs, par, (div) =>
                            {
                                #region Sanity Check!!!!
                                if (IsStopRequested)
                                    return;
                                #endregion
                                // GetBrief reads the summary from the offer node. Only a record
                                // that parses is checked for duplicates and then has its details
                                // refreshed.
                                using (EbayRecord newRecord = new EbayRecord(this))
                                {
                                    if (newRecord.GetBrief(div))
                                    {
                                        // The duplicate check, RefreshDetails and the add all run
                                        // under one lock shared by every parse on this instance.
                                        // Two workers can therefore not both add the same Uri, and
                                        // those calls run one at a time.
                                        lock (lock4RecordAdd)
                                        {
                                            if (r_list.Where(rec => rec.Uri.Equals(newRecord.Uri)).Count() == 0)
                                                if (newRecord.RefreshDetails())
                                                {
                                                    r_list.Add(newRecord);
                                                    // Progress is reported against the full result count
                                                    // of the query, which _GetPriceList stored in
                                                    // _SearchResultNum.
                                                    ProgressChanged(_SearchResultNum, newRecord);
                                                }
                                        }
                                    }
                                }
                            });
                        }
                    }
                }
            }
            catch (Exception E)
            {
            }
            return r_list.ToArray();
        }
        /// <summary>
        /// Lock shared by all concurrent _ParseSearchResult calls on this instance, including those
        /// started by different pages.
        /// </summary>
        object lock4RecordAdd = new object();
        /// <summary>
        /// Fetches every result page of one search URL in parallel and gathers the parsed records.
        /// The page count comes from the URL's own result count.
        /// </summary>
        private List<Record> _GetProductListUrlSub(string cat)
        {
            var total = new List<Record>();
            try
            {
                int numOfResult = 0;
                _GetProductListUrlResultNum(cat, out numOfResult);
                if (numOfResult > 0)
                {
                    // The number of pages is count/200 + 1, using integer division. For example,
                    // 450 results give pages 1 to 3, and 400 results also give 3, so the last page
                    // can be empty.
                    int fromIndex = 0, toIndex = (numOfResult / _DisplayItem + 1);
                    ParallelOptions par = new ParallelOptions();
                    par.MaxDegreeOfParallelism = Math.Min(numOfResult / _DisplayItem + 1, MaxDegreeOfParallelism);
                    Parallel.For(fromIndex, toIndex, par, (int page) =>
                    {
                        #region Sanity Check!!!!
                        if (IsStopRequested)
                            return;
                        #endregion
                        // _pgn is 1-based while the loop index starts at 0. Pages are fetched in
                        // any order, so the records in total are not in page order.
                        string url = cat + @"&_pgn=" + (page + 1);
                        try
                        {
                            int dummy;
                            HtmlNode body = _GetProductListUrlResultNum(url, out dummy);
                            HtmlNodeCollection divs = body.SelectNodes(@".//div");
                            if (divs != null && divs.Count > 0)
                            {
                                var records = _ParseSearchResult(url, divs);
                                lock (total)
                                {
                                    total.AddRange(records);
                                }
                            }
                        }
                        catch (Exception E)
                        {
                        }
                    });
                }
            }
            catch (Exception E)
            {
            }
            return total;
        }

        /// <summary>
        /// Splits the price range [low, high] in halves, recursively, until each range holds at
        /// most 9500 results or is no wider than _MinInterval. It adds each range URL that has
        /// results to `list`.
        /// </summary>
        private void _SetPriceFilter(ref List<string> list, string url, Double low, Double high)
        {
            // Price bounds are written with three decimals. For example, low 12.5 and high 40 give
            // "&_mPrRngCbx=1&_udlo=12.500&_udhi=40.000" after the base URL.
            var u = String.Format("{2}&_mPrRngCbx=1&_udlo={0:f3}&_udhi={1:f3}", low, high, url);
            int numOfResult;
            #region Sanity Check!!!!
            if (IsStopRequested)
                return;
            #endregion
            _GetProductListUrlResultNum(u, out numOfResult);
            //remove too small interval
            if (numOfResult > _DisplayMaxItemNumber * 0.95 && Math.Abs(high - low) > _MinInterval)
            {
                // Example: 0–100 with 12000 results is split into 0–50 and 50–100, and each half
                // is counted and split again if needed. Both halves include the midpoint, so the
                // two ranges meet at 50.
                _SetPriceFilter(ref list, url, low, (low + high) / 2);
                _SetPriceFilter(ref list, url, (low + high) / 2, high);
            }
            else
            {
                if (numOfResult > 0)
                {
                    list.Add(u);
                }
            }
        }
        /// <summary>
        /// Fetches a search page and returns its body. The "rcnt" count in the first "clt" div is
        /// written to total, with commas removed. total stays 0 when the page has no count, when
        /// the fetch fails, or when the page says "0 results", in which case null is returned.
        /// </summary>
        private HtmlNode _GetProductListUrlResultNum(string cat, out int total)
        {
            total = 0;
            HtmlNodeCollection divs = null;
            HtmlNode body=null;
            try
            {
                HtmlDocument htmlDoc = htmldoc.Get(cat, "UTF-8");
                if (htmlDoc == null || htmlDoc.DocumentNode == null) throw new Exception();
                body = htmlDoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                //Line up for only one product condition
                divs = body.SelectNodes(@".//div");
                //Check p("No matches found.")
                if (body.SelectSingleNode(@".//p[@class=""sm-md""]") != null && body.SelectSingleNode(@".//p[@class=""sm-md""]").InnerText.Contains("0 results"))
                    return null;
                // Only the first span inside a "clt" div is checked. If that span's class is not
                // "rcnt", the scan moves on to the next div.
                foreach (HtmlNode t in divs)
                {
                    if (t.Attributes.Contains("class") && t.Attributes["class"].Value.Equals("clt") && t.SelectSingleNode(@".//span") != null)
                    {
                        HtmlNode count_name = t.SelectSingleNode(@".//span");
                        if (count_name.Attributes.Contains("class") && count_name.Attributes["class"].Value.Equals("rcnt"))
                        {
                            // For example, " 12,345 " becomes 12345. A value that does not parse
                            // throws into the catch, and total stays 0.
                            total = int.Parse(count_name.InnerText.Trim().Replace(",", ""));
                            break;
                        }
                    }
                }
            }
            catch (Exception E)
            {
            }
            return body;
        }
        /// <summary>
        /// Returns the URLs to page through for a query. That is the query itself when it has at
        /// most 10000 results, or a set of price-range URLs when it has more. It also stores the
        /// result count in _SearchResultNum.
        /// </summary>
        private string[] _GetPriceList(string cat)
        {
            var result = new List<string>();
            try
            {
                var body = _GetProductListUrlResultNum(cat, out _SearchResultNum);   
                //>10000
                if (_SearchResultNum > _DisplayMaxItemNumber)
                {
                    // The price limits are read from "minimumLimit" and "maximumLimit" values
                    // embedded in the page markup. If either is missing, the result stays empty.
                    Regex regex_l = new Regex(@"""minimumLimit"":""[\.0-9]*""");
                    Regex regex_h = new Regex(@"""maximumLimit"":""[\.0-9]*""");
                    //自行計算較符合實際值
                    Match l_match = regex_l.Match(body.InnerHtml);
                    // After splitting on quotes, the last part of each match is the number. For
                    // example, "maximumLimit":"250.5" gives 250.5.
                    Match h_match = regex_h.Match(body.InnerHtml);
                    if (h_match.Success && l_match.Success)
                    {
                        string[] list = h_match.Value.Split(new Char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                        double maxValue = double.Parse(list[list.Length - 1]);
                        list = l_match.Value.Split(new Char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                        double minValue = double.Parse(list[list.Length - 1]);
                        if (maxValue <= minValue)
                            maxValue = _FixedMaxValue;
                        int interval_num = _SearchResultNum / _DisplayMaxItemNumber;
                        //取得值域
                        Double _Interval = Math.Abs(minValue - maxValue) / interval_num;
                        // The range is cut into count/10000 equal parts, using integer division,
                        // and each part is refined further by _SetPriceFilter. For example, 35000
                        // results between 0 and 300 give three ranges of width 100. 15000 results
                        // give one range.
                        int fromIndex = 0, toIndex = interval_num;
                        ParallelOptions par = new ParallelOptions();
                        par.MaxDegreeOfParallelism = Math.Min(interval_num, MaxDegreeOfParallelism);
                        // Each worker fills its own list and merges it under the result lock, so
                        // the order of the URLs depends on timing.
                        Parallel.For(fromIndex, toIndex, par, index =>
                        {
                            List<String> pSet = new List<string>();
                            _SetPriceFilter(ref pSet, cat, minValue + index * _Interval, minValue + (index + 1) * _Interval);
                            lock (result)
                            {
                                result.AddRange(pSet);
                            }
                        });
                    }
                }
                else
                {
                    result.Add(cat);
                }
            }
            catch (Exception E)
            {
            }
            return result.ToArray();
        }
        /// <summary>
        /// Runs a whole query: it gets the page URLs from _GetPriceList, then pages through each
        /// one in parallel. Each worker keeps its own record list, and the lists are merged when
        /// the workers finish. Progress is set to 100 at the end, even after a failure or a stop.
        /// </summary>
        private List<Record> _GetProductListUrl(string cat)
        {
            var _Result = new List<Record>();
            try
            {
                object myLock = new object();
                string[] _Array = _GetPriceList(cat);
                // _SearchResultNum was just set by _GetPriceList. Zero results skip the fetching,
                // and an empty list is returned.
                if (_SearchResultNum > 0)
                {
                    ParallelOptions par = new ParallelOptions();
                    par.MaxDegreeOfParallelism = Math.Min(_Array.Length, MaxDegreeOfParallelism);
                    Parallel.ForEach<String, List<Record>>(_Array, par,
                        () => { return new List<Record>(); },//與初始化
                        (plist, loopState, n, t) => 
                        {
                            #region Sanity Check!!!!
                            // A stopped loop returns its list unchanged, so records already
                            // gathered by that worker are still merged.
                            if (IsStopRequested)
                                return t;
                            #endregion
                            t.AddRange(_GetProductListUrlSub(plist));
                            return t;
                        },//與計算式
                        (r) => 
                        {
                            if (r.Count > 0)
                            {
                                // Merging happens once per worker, not once per URL. A forced
                                // garbage collection follows each non-empty merge.
                                lock (myLock) { _Result.AddRange(r); }
                                GC.Collect();
                            }
                        }//與執行結果
                    );
                }
            }
            catch (Exception E)
            {
            }
            base.ProgressChanged(100.0, null);
            return _Result;
        }

        /// <summary>
        /// Holds the records of the last DoAsync run. It is cleared when a run starts and replaced
        /// when the task ends.
        /// </summary>
        List<Record> temp = new List<Record>();
        #region Public Task
        //Consumer
        public override bool DoAsync(Condition cond)
        {
            // Starts a query on a background task and returns at once. It returns false without
            // starting anything when the status is already Busy.
            NewRequst();
            //Busy
            if (Status.Value == SearchStats.Busy)
                return false;
            // temp is cleared before the task starts, so until the task finishes it holds no
            // records.
            temp.Clear();
            Task.Factory.StartNew(() =>
            {
                Status.Value = SearchStats.Busy;
                string url = String.Empty;
                // Keywords are joined with '+' after the search prefix. Any status other than
                // CondKeys uses the category URL as given.
                switch (cond.Status)
                {
                    case CondStatus.CondKeys:
                        url = _Query + String.Join("+", cond.Keys);
                        break;
                    case CondStatus.CondCategory:
                    default:
                        url = cond.Category;
                        break;
                }

                ProgressChanged(0.0d);
                temp=_GetProductListUrl(url);
                Status.Value = SearchStats.Idle;
            });
            return true;
        }
        #endregion
        //Consumer
        public override List<Record> Do(Condition cond)
        {
            // Synchronous form of DoAsync. It builds the same URL and returns the records directly
            // instead of keeping them in temp.
            NewRequst();
            string url = String.Empty;
            switch (cond.Status)
            {
                case CondStatus.CondKeys:
                    url = _Query + String.Join("+", cond.Keys);
                    break;
                case CondStatus.CondCategory:
                default:
                    url = cond.Category;
                    break;
            }
            ProgressChanged(0.0d);
            return _GetProductListUrl(url);
        }
        #region Provider
        /// <summary>
        /// Opens the seller's page on the current site. If that page has a "sell_count" span with a
        /// link, the link is resolved against Site, returned as the seller's listing URL, and the
        /// method returns true.
        /// </summary>
        private bool _ProviderExisted(Provider provider, out Uri productsList)
        {
            bool _result = false;
            string url = _ProviderUrlRoot + "/" + provider.Name;
            productsList = null;
            try
            {
                HtmlDocument htmlDoc = htmldoc.Get(url, "UTF-8");
                if (htmlDoc == null || htmlDoc.DocumentNode == null) throw new Exception();
                HtmlNode body = htmlDoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                HtmlNode sell_count = body.SelectSingleNode(@".//span[@class = ""sell_count""]");
                if (sell_count != null && sell_count.SelectSingleNode(@"./a[@href]") != null)
                {
                    productsList = new Uri(new Uri(Site), sell_count.SelectSingleNode(@"./a[@href]").Attributes["href"].Value);
                    _result = true;
                }
            }
            catch (Exception E)
            {
            }
            return _result;
        }
        /// <summary>
        /// Returns the category tree of a seller's listings, or null when the seller page has no
        /// listing link. Progress goes to report.
        /// </summary>
        public override IEnumerable<SiteCategory> Division(Provider provider, Action<double> report)
        {
            Uri productsList;
            if(!_ProviderExisted(provider, out productsList))
                return null;
            return _LoadCategory(productsList.AbsoluteUri, 0, report);
        }
        #endregion
        #region Keyword
        /// <summary>
        /// Builds the category tree of a keyword search. Spaces become '+' in the query.
        /// </summary>
        public override IEnumerable<SiteCategory> Division(string keywords, Action<double> report)
        {
            NewRequst();
            string url = _Query + keywords.Replace(" ", "+");
            return _LoadCategory(url, 0, report);
        }
        #endregion
        #region Filter
        /// <summary>
        /// Whenever querying, filter automatically
        /// </summary>
        /// <param name="category"></param>
        /// <returns></returns>
        public override List<Record> Scrap(SiteCategory category)
        {
            // A non-empty condition splits the category by item condition and scrapes each part
            // through the base class. When no condition entry matches, the whole category is
            // scraped.
            NewRequst();
            if (category["condition"].Length > 0)
            {
                List<Record> result = new List<Record>();
                var s_list = SetFilterCondition(category, category["condition"]);
                if(s_list.Count>0)
                {
                    foreach(var s in s_list)
                        result.AddRange(base.Scrap(s));
                }
                else
                {
                    result.AddRange(base.Scrap(category));
                }
                return result;
            }
            return base.Scrap(category);
        }
        /// <summary>
        /// Rewrites the category URL to the price range [low, high], where a bound of 0 or less is
        /// left open, and does the same for every descendant. It returns null when the filtered URL
        /// has no results, and such descendants are removed. The category and its kept children get
        /// the new result count.
        /// </summary>
        public SiteCategory SetFilterPrice(SiteCategory category, Double low, Double high)
        {
            //Sanity Check
            string url = category["url"];
            // Old bounds are removed by value, and their '&' separators are left in place. For
            // example, "...&_udlo=5.000&_udhi=9.000" becomes "...&&" before "&_mPrRngCbx=1" and
            // the new bounds are added.
            Regex regex_low = new Regex(@"_udlo=[^&]*");
            Regex regex_high = new Regex(@"_udhi=[^&]*");
            Match match_low = regex_low.Match(url);
            Match match_high = regex_high.Match(url);
            if (match_low.Success)
                url = url.Replace(match_low.Value, "");
            if (match_high.Success)
                url = url.Replace(match_high.Value, "");
            //filtering
            category["url"] = String.Format("{0}&_mPrRngCbx=1", url);
            if (low > 0)
                category["url"] = category["url"] + String.Format("&_udlo={0:f3}", low);
            if (high > 0)
                category["url"] = category["url"] + String.Format("&_udhi={0:f3}", high);
            //Check if exist record
            int numOfResult = 0;
            _GetProductListUrlResultNum(category["url"], out numOfResult);
            if (numOfResult == 0)
                return null;
            // recursive setting
            List<SiteCategory> childNodes = new List<SiteCategory>();
            // Each child is detached, filtered through a SiteCategory wrapper, and attached again
            // only if it still has results, so the original child order is kept.
            while (category.ChildNodes.Count > 0)
            {
                XmlNode node = category.FirstChild;
                category.RemoveChild(node);
                SiteCategory c = SetFilterPrice(new SiteCategory(node), low, high);
                if (c != null)
                    childNodes.Add(c);
            }
            foreach (var c in childNodes)
            {
                category.AppendChild(c);
            }
            category["count"] = numOfResult.ToString();
            return category;
        }
        /// <summary>
        /// Adds the buy-it-now fragment to the category and its descendants, and returns null when
        /// no results remain. A URL that already has an LH_BIN key is returned as is, without a new
        /// count and without visiting its children.
        /// </summary>
        public SiteCategory SetFilterBuyItNow(SiteCategory category)
        {
            string url = category["url"];
            Regex regex_butitnow = new Regex(@"LH_BIN=[^&]*");
            Match match_butitnow = regex_butitnow.Match(url);
            if (match_butitnow.Success)
                return category;
            category["url"] = String.Format("{1}&{0}", CondButItNow,url);

            int numOfResult = 0;
            _GetProductListUrlResultNum(category["url"], out numOfResult);
            if (numOfResult == 0)
                return null;
            List<SiteCategory> childNodes = new List<SiteCategory>();
            while (category.ChildNodes.Count > 0)
            {
                XmlNode node = category.FirstChild;
                category.RemoveChild(node);
                SiteCategory c = SetFilterBuyItNow(new SiteCategory(node));
                if (c != null)
                    childNodes.Add(c);
            }
            foreach (var n in childNodes)
            {
                category.AppendChild(n);
            }
            category["count"] = numOfResult.ToString();
            return category;
        }
        /// <summary>
        /// Adds the location fragment to the category and its descendants, and returns null when no
        /// results remain. An unknown place, or a URL that already has the fragment, leaves the
        /// category and its children unchanged.
        /// </summary>
        public SiteCategory SetFilterLocation(SiteCategory category, string place)
        {
            string url = category["url"];
            if (!_Location.ContainsKey(place))
                return category;
            if (url.Contains(_Location[place]))
                return category;
            category["url"] = url + _Location[place];

            int numOfResult = 0;
            _GetProductListUrlResultNum(category["url"], out numOfResult);
            if (numOfResult == 0)
                return null;
            List<SiteCategory> childNodes = new List<SiteCategory>();
            while (category.ChildNodes.Count > 0)
            {
                XmlNode node = category.FirstChild;
                category.RemoveChild(node);
                SiteCategory c = SetFilterLocation(new SiteCategory(node), place);
                if (c != null)
                    childNodes.Add(c);
            }
            foreach (var n in childNodes)
            {
                category.AppendChild(n);
            }
            category["count"] = numOfResult.ToString();
            return category;
        }
        /// <summary>
        /// Splits the category by item condition; cond containing "new" keeps the new conditions, otherwise the others
        /// </summary>
        /// <param name="category"></param>
        /// <param name="cond"></param>
        /// <returns></returns>
        public List<SiteCategory> SetFilterCondition(SiteCategory category, string cond)
        {
            // Returns one copy of the category per matching condition link on its page, each with
            // the link's LH_ItemCondition value added to the URL. The category itself is not
            // changed. Any failure returns the copies made so far.
            var result = new List<SiteCategory>();
            string url = category["url"];
            //Used-default
            bool innerFilter = cond.Contains("new");
            // innerFilter is set when cond contains lowercase "new". It then keeps the links whose
            // text contains "New", and otherwise the links whose text does not.
            try
            {
                // Uses its own HtmlDoc instance rather than the shared htmldoc used by the other
                // methods.
                HtmlDoc doc = new HtmlDoc();
                HtmlDocument htmlDoc = doc.Get(url, "UTF-8");
                if (htmlDoc == null || htmlDoc.DocumentNode == null) throw new Exception();
                HtmlNode body = htmlDoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                var tagSet = body.SelectNodes(@".//span[@class = ""pnl-h""]").Where(i => i.InnerText.Contains("Condition"));
                if (tagSet != null && tagSet.Count() > 0)
                {
                    var tag = tagSet.First();
                    // The condition links sit in the first element sibling after the heading's
                    // parent, so text and whitespace nodes are skipped.
                    var parent = tag.ParentNode.NextSibling;
                    while (parent.NodeType != HtmlNodeType.Element)
                        parent = parent.NextSibling;
                    var condition_set = parent.SelectNodes(".//a[@class = \"cbx\"]");
                    foreach (var condition in condition_set)
                    {
                        Regex regex = new Regex(@"LH_ItemCondition=[0-9]*");
                        Match match = regex.Match(condition.Attributes["href"].Value);
                        // The copy starts with no children. Only the filtered copies of the
                        // original children are attached to it, so no unfiltered child remains.
                        var cloneCategory = new SiteCategory(category.Clone());
                        //刪掉底下的SiteCategory以免重複
                        while (cloneCategory.ChildNodes.Count > 0)
                        {
                            XmlNode node = cloneCategory.FirstChild;
                            cloneCategory.RemoveChild(node);
                        }
                        
                        // A link whose href has no LH_ItemCondition value is skipped, and its copy
                        // is dropped.
                        if (match.Success)
                        {
                            cloneCategory["Condition"] = HtmlDoc.Decode(condition.InnerText);
                            if (innerFilter)
                            {
                                if (HtmlDoc.Decode(condition.InnerText).Contains("New"))
                                {
                                    cloneCategory["url"] = url + "&" + match.Value;
                                    int numOfResult = 0;
                                    _GetProductListUrlResultNum(cloneCategory["url"], out numOfResult);
                                    if(numOfResult!=0)
                                    {
                                        var childNodes = new List<SiteCategory>();
                                        // Each matching condition gets the filtered subtree of the
                                        // original category's children, which stay in place.
                                        foreach (XmlNode node in category.ChildNodes)
                                        {
                                            // Each child is filtered with the same cond against
                                            // its own page. It can return several copies, one per
                                            // kept condition, and all of them go under this copy.
                                            // For example, with "New" and "New other", each of the
                                            // two copies gets both condition copies of every
                                            // child.
                                            childNodes.AddRange(SetFilterCondition(new SiteCategory(node), cond));
                                        }
                                        foreach (var c in childNodes)
                                        {
                                            cloneCategory.AppendChild(c);
                                        }
                                        cloneCategory["count"] = numOfResult.ToString();
                                        result.Add(cloneCategory);
                                    }
                                }
                            }
                            else
                            {
                                // Mirrors the branch above for the non-new conditions. A kept
                                // condition still needs a non-zero result count before its copy is
                                // added.
                                if (!HtmlDoc.Decode(condition.InnerText).Contains("New"))
                                {
                                    cloneCategory["url"] = url + "&" + match.Value;
                                    int numOfResult = 0;
                                    _GetProductListUrlResultNum(cloneCategory["url"], out numOfResult);
                                    if (numOfResult != 0)
                                    {
                                        var childNodes = new List<SiteCategory>();
                                        foreach (XmlNode node in category.ChildNodes)
                                        {
                                            childNodes.AddRange(SetFilterCondition(new SiteCategory(node), cond));
                                        }
                                        foreach (var c in childNodes)
                                        {
                                            cloneCategory.AppendChild(c);
                                        }
                                        cloneCategory["count"] = numOfResult.ToString();
                                        result.Add(cloneCategory);
                                    }
                                }
                            }
                    }
                    }
                }
            }
            catch (Exception E)
            {
            }
            // The list keeps the order of the condition links on the page. It is empty when the
            // page has no Condition panel or could not be read.
            return result;
        }
        #endregion
        #endregion
    }
}
