namespace Velnefen.Search.Amazon {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Threading;
    using System.Threading.Tasks;
    using Velnefen.IO;
    using Velnefen.Net;
    using Velnefen.Search;
    using Velnefen.Search.HtmlParser;

    /// <summary>
    /// 亚马逊抓取的分支类，用于抓取各个国家亚马逊网站数据
    /// </summary>
    public class Amazon : Search
    {
        #region 字段
        /// <summary>
        /// A result set counts as fully pageable only when its total is at most the per-page count
        /// times this value. For example, 24 per page gives 24 * 400 = 9600. Anything larger is
        /// split by subcategory or price range in ScrapSubGetList, DoScrap and
        /// MakePriceSubCategory.
        /// </summary>
        private const int MaxPage = 400;
        /// <summary>
        /// The lazy group captures the text between "/dp/" and the next slash. ScrapeWishList
        /// yields group 1 of each match.
        /// </summary>
        private const string WishListRegex = @"/dp/(.*?)/";
        /// <summary>
        /// 进入子分类的最大深度(0代表无限制)
        /// </summary>
        public static int MaxDepth = 2;
        /// <summary>
        /// Holds the count from the most recent GetResultNum call made by DoScrap, ScrapSubGetList,
        /// MakePriceSubCategory or Scrap, and is passed to ProgressChanged with each record.
        /// Parallel workers write it without a lock, so its value reflects whichever page was
        /// parsed last.
        /// </summary>
        private int ResultNum;
        /// <summary>
        /// Base URL per Nation, with no trailing slash. Paths and query strings are appended
        /// directly. The constructor falls back to the Japan entry for a nation missing here, and
        /// JudgeArea matches URLs against these prefixes.
        /// </summary>
        private static IDictionary<Nation, string> _dicSite = new Dictionary<Nation, string>() {
            {Nation.Japan, "http://www.amazon.co.jp"},
            {Nation.UnitedStates, "http://www.amazon.com"},
            {Nation.Brazil, "http://www.amazon.com.br"},
            {Nation.Canada, "http://www.amazon.ca"},
            {Nation.France, "http://www.amazon.fr"},
            {Nation.China, "http://www.amazon.cn"},
            {Nation.Germany, "http://www.amazon.de"},
            {Nation.Italy, "http://www.amazon.it"},
            {Nation.Spain, "http://www.amazon.es"},
            {Nation.UnitedKingdom, "http://www.amazon.co.uk"},
            {Nation.India, "http://www.amazon.in"}
        };
        /// <summary>
        /// Sleep in seconds before each record is added in DoSearchQuick, DoScrapSubBrief and
        /// DoScrapSubDetail. The constructor resets it from ExtractSpeed, and 0 skips the sleep
        /// entirely.
        /// </summary>
        private double _restTime = 1;  // 间隔时间
        private CookieContainer _myCookie = new CookieContainer();
        /// <summary>
        /// Heading prefixes that mark the department block inside the refinements div.
        /// _chkIsDepartment tests each entry with StartsWith, so Italy matches either of its two
        /// words. Looking up an Area with no entry throws.
        /// </summary>
        private IDictionary<Nation, List<string>> _Department = new Dictionary<Nation, List<string>>() {
            {Nation.Japan, new List<string> {"カテゴリー"}},
            {Nation.UnitedStates, new List<string> {"Department"}},
            {Nation.Brazil, new List<string> {""}},
            {Nation.Canada, new List<string> {"Department"}},
            {Nation.France, new List<string> {"Boutique"}},
            {Nation.China,  new List<string> {"类别"}},
            {Nation.Germany,new List<string> {"Kategorie"}},
            {Nation.Italy,  new List<string> {"Categorie", "Dipartimenti"}},
            {Nation.Spain,  new List<string> {"Departamento"}},
            {Nation.UnitedKingdom, new List<string> {"Department"}},
            {Nation.India, new List<string> {"Department"}}
        };
        /// <summary>
        /// Keyed first by the department name as read from the dropdown, then by Nation.
        /// LoadSubCategory swaps in the mapped name before matching list items on the department
        /// page, because that page lists the department under the other name. Example: "MP3 Music"
        /// in the United States is matched as "MP3 Downloads".
        /// </summary>
        private IDictionary<string, IDictionary<Nation, string>> _ReplaceCategoryName = new Dictionary<string, IDictionary<Nation, string>>() {
            {"MP3 ミュージック", new Dictionary<Nation, string>(){{Nation.Japan, "MP3ダウンロード"}}},
            {"MP3 Music", new Dictionary<Nation, string>(){{Nation.UnitedStates, "MP3 Downloads"}, {Nation.UnitedKingdom, "MP3 Downloads"}}},
            {"Apps for Android", new Dictionary<Nation, string>(){{Nation.UnitedKingdom, "Appstore for Android"}}},
            {"VHS", new Dictionary<Nation, string>(){{Nation.UnitedKingdom, "Video"}, {Nation.Canada, "Video"}}},
            {"Englische Bücher", new Dictionary<Nation, string>(){{Nation.Germany, "Fremdsprachige Bücher"}}},
            {"Applicazioni per Android", new Dictionary<Nation, string>(){{Nation.Italy, "App per Android"}}},
        };
        /// <summary>
        /// For these departments in the listed nations, LoadCategory does not match list items by
        /// the department name. It loads every list under each named heading through the
        /// string-array overload of LoadSelectedCategory, one heading at a time.
        /// </summary>
        private IDictionary<string, IDictionary<Nation, string[]>> _ReplaceDepartmentName = new Dictionary<string, IDictionary<Nation, string[]>>() {
            {"Sports & Outdoors", new Dictionary<Nation, string[]>(){{Nation.UnitedStates, new []{"Shop by Sport"}}, {Nation.Canada, new []{"Shop by Category"}}}},
            {"Cell Phones & Accessories", new Dictionary<Nation, string[]>(){{Nation.UnitedStates, new []{"Cell Phones", "Accessories"}}}},
            {"Jeux et Jouets", new Dictionary<Nation, string[]>(){{Nation.France, new []{"Par catégorie"}}}},
            {"Schuhe & Handtaschen", new Dictionary<Nation, string[]>(){{Nation.Germany, new []{"Schuh-Kategorien", "Handtaschen- & Accessoires-Kategorien"}}}},
            {"Animalerie", new Dictionary<Nation, string[]>(){{Nation.France, new []{"Économisez en vous abonnant", "Chats", "Chiens", "Petits animaux", "Oiseaux", "Aquariophilie", "Chevaux", "Reptiles et amphibiens", "Élevage et Ferme", "Animaux sauvages"}}}},
            {"Bébés & Puériculture", new Dictionary<Nation, string[]>(){{Nation.France, new []{"Bons plans", "Ressources", "Poussettes", "Chambre", "Sièges auto", "Repas", "Toilette", "Change", "Éveil et jouets", "Sécurité", "Vêtements et accessoires", "Porte-Bébés"}}}}
        };
        /// <summary>
        /// Search-dropdown option values that LoadCategory skips for each nation. A nation with no
        /// entry skips no option.
        /// </summary>
        private IDictionary<Nation, List<string>> _exceptList = new Dictionary<Nation, List<string>>()
        {
            {Nation.Japan, new List<string>() {"search-alias=instant-video", "search-alias=aps", "search-alias=digital-music"}},
            {Nation.UnitedStates, new List<string>() {"search-alias=instant-video", "search-alias=aps", "search-alias=digital-music"}},
            {Nation.UnitedKingdom, new List<string>() {"search-alias=instant-video", "search-alias=aps", "search-alias=digital-music"}},
            {Nation.Germany, new List<string>() {"search-alias=instant-video", "search-alias=aps", "search-alias=digital-music", "search-alias=baby"}},
            {Nation.France, new List<string>() {"search-alias=instant-video", "search-alias=aps", "search-alias=digital-music"}},
            {Nation.Italy, new List<string>() {"search-alias=aps", "search-alias=digital-music"}},
            {Nation.Canada, new List<string>() {"search-alias=instant-video", "search-alias=aps", "search-alias=digital-music", "search-alias=tools"}},
            {Nation.Brazil, new List<string>() {"search-alias=instant-video", "search-alias=aps", "search-alias=digital-music"}},
            {Nation.China, new List<string>() {"search-alias=instant-video", "search-alias=aps", "search-alias=digital-music"}},
            {Nation.India, new List<string>() {"search-alias=instant-video", "search-alias=aps", "search-alias=digital-music"}},
            {Nation.Spain, new List<string>() {"search-alias=instant-video", "search-alias=aps", "search-alias=digital-music"}}
        };
        /// <summary>
        /// Prefix of the price refinement heading per nation. ScrapSubGetList passes it to
        /// LoadSelectedCategory to find price bands, and LoadPriceCategory uses it to locate the
        /// same block.
        /// </summary>
        private IDictionary<Nation, string> _Price = new Dictionary<Nation, string>()
        {
            {Nation.Japan, "価格"},
            {Nation.UnitedStates, "Price"},
            {Nation.Brazil, "Preço"},
            {Nation.Canada, "Price"},
            {Nation.France, "Prix"},
            {Nation.China, "价格"},
            {Nation.Germany, "Preis"},
            {Nation.Italy, "Prezzo"},
            {Nation.Spain, "Precio"},
            {Nation.UnitedKingdom, "Price"},
            {Nation.India, "Price"},
        };
        /// <summary>
        /// 菜单页url
        /// </summary>
        private string   _MenuTopFullstore = string.Empty;
        /// <summary>
        /// 愿望清单url
        /// </summary>
        private string   _WishList         = string.Empty;
        /// <summary>
        /// 搜索页url
        /// </summary>
        private string   _Query            = string.Empty;
        /// <summary>
        /// Records collected so far for the category DoScrap is processing. DoScrapSubBrief and
        /// DoScrapSubDetail skip any result whose ASIN is already here, and DoScrapSub appends each
        /// worker's records when it finishes. All access goes through _myLock.
        /// </summary>
        private List<Record> SearchResults = new List<Record>();
        /// <summary>
        /// Narrowest price range, in site currency units, that MakePriceSubCategory will still
        /// halve. A range narrower than this is kept even when it holds more results than can be
        /// paged. Example: 0.1 for the United States and 2 for India.
        /// </summary>
        private IDictionary<Nation, double> _dicPriceInterval = new Dictionary<Nation, double>() {
            {Nation.Japan, 1},
            {Nation.UnitedStates, 0.1},
            {Nation.Brazil, 0.2},
            {Nation.Canada, 0.1},
            {Nation.France, 0.1},
            {Nation.China, 0.5},
            {Nation.Germany, 0.1},
            {Nation.Italy, 0.1},
            {Nation.Spain, 0.1},
            {Nation.UnitedKingdom, 0.1},
            {Nation.India, 2}
        };
        #endregion
        #region 公共成员
        /// <summary>
        /// 静态构造函数(从设置文件读取最大深度)
        /// </summary>
        static Amazon()
        {
            // The static constructor runs once, before the first instance is built, so every
            // constructor sees the Depth value from setting.ini. A missing or non-integer value
            // leaves the default of 2.
            Ini ini = new Ini("./setting.ini", false);
            int depth;
            if (int.TryParse(ini["Amazon", "Depth"], out depth))
            {
                MaxDepth = depth;
            }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="area">地区类别</param>
        public Amazon(Nation area)
        {
            // Site地址
            if (_dicSite.ContainsKey(area))
            {
                // Area is only assigned for a supported nation. Otherwise it keeps the value it
                // had before, while Site falls back to the Japan site.
                Site = _dicSite[area];
                Area = area;
            }
            else
            {
                Site = _dicSite[Nation.Japan];
            }
            // Column names for exported records.
            _header = new List<string>() {"Department", "ASIN", "URL"};

            // Encoding is only used by fetches that pass it (LoadCategory, Division,
            // GetSortByTags, LoadSubCategory). Result-page fetches elsewhere ask for "UTF-8"
            // explicitly.
            switch (area)
            {
                case Nation.Japan:
                    Encoding = "SHIFT-JIS";
                    break;
                case Nation.Brazil:
                    Encoding = "ISO-8859-1";
                    break;
                case Nation.Canada:
                    Encoding = "ISO-8859-15";
                    break;
                case Nation.China:
                    Encoding = "UTF-8";
                    break;
                case Nation.France:
                    Encoding = "ISO-8859-15";
                    break;
                case Nation.Germany:
                    Encoding = "ISO-8859-15";
                    break;
                case Nation.India:
                    Encoding = "UTF-8";
                    break;
                case Nation.Italy:
                    Encoding = "ISO-8859-15";
                    break;
                case Nation.Spain:
                    Encoding = "ISO-8859-15";
                    break;
                case Nation.UnitedKingdom:
                    Encoding = "ISO-8859-1";
                    break;
                case Nation.UnitedStates:
                default:
                    Encoding = "UTF-8";
                    break;
            }

            // Every URL below is built from Site, so each one follows the nation chosen above.
            _WishList = Site + "/gp/registry/wishlist";
            // _Query ends with "field-keywords=", so keywords or an ASIN are appended directly.
            // Category URLs add "&url=search-alias=..." after an empty keyword.
            _Query            = Site + "/s/ref=nb_sb_noss?field-keywords=";
            // The XML export name encodes area and depth. For example, Japan with MaxDepth 2 gives
            // "AmazonJapanLevel2.xml". A later change to MaxDepth does not rename an existing
            // instance's file.
            Xml = "Amazon" + Area.ToString() + "Level" + MaxDepth.ToString() + ".xml";
            _MenuTopFullstore = Site + "/gp/site-directory";
            // ExtractSpeed sets how many pages or categories are fetched at once and how long each
            // record waits. Light matches no assignment, so it keeps the inherited
            // MaxDegreeOfParallelism and a _restTime of 1.
            switch (ExtractSpeed)
            {
                case Speed.Tortoise:
                    MaxDegreeOfParallelism = 1;
                    _restTime = 1;
                    break;
                case Speed.Rabbit:
                    MaxDegreeOfParallelism = 2;
                    _restTime = 1;
                    break;
                case Speed.Horse:
                    MaxDegreeOfParallelism = 2;
                    _restTime = 0.5;
                    break;
                case Speed.Panther:
                    MaxDegreeOfParallelism = 2;
                    _restTime = 0;
                    break;
                case Speed.Car:
                    MaxDegreeOfParallelism = 4;
                    _restTime = 0;
                    break;
                case Speed.Plan:
                    MaxDegreeOfParallelism = 8;
                    _restTime = 0;
                    break;
                case Speed.Rocket:
                    MaxDegreeOfParallelism = 12;
                    _restTime = 0;
                    break;
                case Speed.SpaceShip:
                    MaxDegreeOfParallelism = 16;
                    _restTime = 0;
                    break;
                case Speed.Light:
                    break;
            }
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="search">初始化Amazon分支类</param>
        /// <param name="area">地区类别</param>
        public Amazon(Search search, Nation area) : this(area)
        {
            // The main and sub category lists of the given search are copied into _Category as two
            // arrays, main first, after this(area) has set up site and encoding.
            List<SiteCategory> mainCategories = new List<SiteCategory>();
            foreach(SiteCategory site in search.MainCategories)
            {
                mainCategories.Add(site);
            }
            _Category.Add(mainCategories.ToArray());

            List<SiteCategory> subCategories = new List<SiteCategory>();
            foreach(SiteCategory site in search.SubCategories)
            {
                subCategories.Add(site);
            }
            _Category.Add(subCategories.ToArray());
        }
        /// <summary>
        /// 根据URL判断地区
        /// </summary>
        /// <param name="uri">URL</param>
        /// <returns>地区类别</returns>
        public static Nation JudgeArea(Uri uri)
        {
            foreach (KeyValuePair<Nation, string> site in _dicSite)
            {
                if (uri.AbsoluteUri.StartsWith(site.Value + "/"))
                {
                    return site.Key;
                }
            }
            // A URL that matches no site, including any https URL since every stored site uses
            // http, is treated as Japan.
            return Nation.Japan;
        }
        #region 搜索
        /// <summary>
        /// 直接获取前X条
        /// </summary>
        /// <param name="keywords">多个搜索关键字</param>
        /// <param name="X">获取数目</param>
        /// <returns>搜索结果队列</returns>
        public override List<Record> TopX(List<string> keywords, int X = 1)
        {
            // At most 30 results are requested, whatever X is passed.
            X = Math.Min(30, X);
            string url     = string.Empty;
            string wordtmp = string.Empty;
            // Keywords are joined with '+', and Trim then drops the trailing '+' along with any at
            // either end. Example: ["red", "shoe"] gives "red+shoe".
            foreach (string keyword in keywords)
            {
                wordtmp += keyword;
                wordtmp += "+";
            }
            wordtmp = wordtmp.Trim(new char[] { '+' });
            url = _Query + wordtmp;
            // DoSearchQuick follows next-page links until X records whose details loaded have been
            // gathered.
            return DoSearchQuick(url, X);
        }
        /// <summary>
        /// 搜索
        /// </summary>
        /// <param name="cond">检索条件</param>
        /// <returns>搜索结果队列</returns>
        public override List<Record> Do(Condition cond)
        {
            // Request state is reset before the search starts.
            NewRequst();
            string url     = string.Empty;
            string wordtmp = string.Empty;
            foreach (string keyword in cond.Keys)
            {
                wordtmp += keyword;
                wordtmp += "+";
            }
            wordtmp = wordtmp.Trim(new char[] { '+' });
            // CondCategory uses the category URL as given. CondASin and any other status search
            // for the ASIN as a keyword, so the joined keywords are only used by CondKeys.
            switch (cond.Status)
            {
                case CondStatus.CondKeys:
                    url = _Query + wordtmp;
                    break;
                case CondStatus.CondCategory:
                    url = cond.Category;
                    break;
                case CondStatus.CondASin:
                default:
                    url = _Query + cond.ASin;
                    break;
            }
            // Limit is the record cap. A Limit of 0 or less removes the cap on the first page but
            // stops the search after that page, because DoSearchQuick only follows the next link
            // while the count is below the capacity.
            return DoSearchQuick(url, cond.Limit);
        }
        /// <summary>
        /// 搜索(异步)
        /// </summary>
        /// <param name="cond">检索条件</param>
        /// <returns>是否成功</returns>
        public override bool DoAsync(Condition cond)
        {
            // The URL is built exactly as in Do; only the search itself runs on a worker task.
            NewRequst();
            string url     = string.Empty;
            string wordtmp = string.Empty;
            foreach (string keyword in cond.Keys)
            {
                wordtmp += keyword;
                wordtmp += "+";
            }
            wordtmp = wordtmp.Trim(new char[] { '+' });
            switch (cond.Status)
            {
                case CondStatus.CondKeys:
                    url = _Query + wordtmp;
                    break;
                case CondStatus.CondCategory:
                    url = cond.Category;
                    break;
                case CondStatus.CondASin:
                default:
                    url = _Query + cond.ASin;
                    break;
            }
            // The search runs in the background and its results are only reported through progress
            // events, then Progress 100. The return value is true as soon as the task is queued.
            Task.Factory.StartNew(() =>
            {
                DoSearchQuick(url, cond.Limit);
                ProgressChanged(100.0, null);
            });
            // The caller learns of completion only through the ProgressChanged(100.0, null) call
            // inside the task.
            return true;
        }
        /// <summary>
        /// 快速搜索(逐页读取直到达到指定数目)
        /// </summary>
        /// <param name="url">搜索页地址</param>
        /// <param name="capacity">获取数目</param>
        /// <returns>搜索结果队列</returns>
        private List<Record> DoSearchQuick(string url, int capacity)
        {
            // Reads one result page, keeps records whose details load, and recurses into the next
            // page for whatever part of the capacity is still missing.
            List<Record> _list = new List<Record>();
            try
            {
                // Result pages are fetched as UTF-8 whatever the nation's Encoding is.
                var doc = htmldoc.Get(url, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                // Results may sit in any of the three container ids; each container's direct
                // result_ children are read in page order.
                var resultDivs = body.SelectNodes(".//div").Where(d =>
                    d.Id != null && (d.Id.Equals("atfResults") || d.Id.Equals("btfResults") || d.Id.Equals("mainResults")));
                foreach (HtmlNode resultDiv in resultDivs)
                {
                    var items = resultDiv.SelectNodes("./div").Where(d => d.Id != null && d.Id.StartsWith("result_"));
                    foreach (HtmlNode item in items)
                    {
                        using (AmazonRecord record = new AmazonRecord(this, Area, item, ""))
                        {
                            // Only records whose RefreshDetails returns true are slept on, kept
                            // and reported.
                            if (record.RefreshDetails())
                            {
                                if (_restTime > 0)
                                {
                                    Thread.Sleep((int)(_restTime * 1000));
                                }
                                _list.Add(record);
                                ProgressChanged(ResultNum, record);
                                // This break ends the current container; the check after the inner
                                // loop ends the outer loop over containers.
                                if (capacity > 0 && _list.Count >= capacity)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    if (capacity > 0 && _list.Count >= capacity)
                    {
                        break;
                    }
                }
                // The next page is asked only for the remainder. Example: capacity 30 with 16 kept
                // here asks the next page for 14. With no pagnNextLink the search ends with what
                // was found.
                if (_list.Count < capacity)
                {
                    int rest = capacity - _list.Count;
                    HtmlNode next = body.SelectSingleNode(".//a[@id = \"pagnNextLink\"]");
                    if (next != null)
                    {
                        // The href is relative, so it is HTML-decoded and prefixed with Site.
                        string nextUrl = Site + HtmlDoc.Decode(next.Attributes["href"].Value);
                        _list.AddRange(DoSearchQuick(nextUrl, rest));
                    }
                }
            }
            catch (Exception ex)
            {
            }
            // Any failure, on this page or a later one, returns the records gathered up to that
            // point.
            return _list;
        }
        #endregion
        #region 分类
        #region 从顶级分类开始循环目录
        /// <summary>
        /// 获取Amazon的Site菜单
        /// </summary>
        /// <remarks>靠反分析页面来获取，请定期检查读取确认</remarks>
        public override bool LoadCategory()
        {
            // Builds the top-level department tree from the search dropdown on the site's home
            // page.
            NewRequst();
            string url = Site;
            List<SiteCategory> dir1 = new List<SiteCategory>();

            try
            {
                var doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                // 关于1分类
                var select = from select_items in body.SelectNodes(".//select")
                             where select_items.Id != null && select_items.Id.Equals("searchDropdownBox")
                             select select_items;
                // Departments are only read when exactly one dropdown with that id is found;
                // otherwise the tree stays empty.
                if (select.Count() == 1)
                {
                    var _category = select.ToArray()[0].SelectNodes(".//option");
                    // total gathers the progress of all departments and is updated under _myLock.
                    double total = 0;
                    // The degree is Math.Min(count, 1), so departments are loaded one after
                    // another even though Parallel.ForEach is used.
                    Parallel.ForEach(_category, new ParallelOptions {MaxDegreeOfParallelism = Math.Min(_category.Count, 1)}, (HtmlNode cat, ParallelLoopState state) =>
                    {
                        // Stop keeps further options from starting, but the current option still
                        // runs through the code below.
                        if (IsStopRequested) {
                            state.Stop();
                        }
                        // The option value, such as a "search-alias=..." string, is checked
                        // against this nation's skip list before any fetch.
                        if (!_exceptList.ContainsKey(Area) || !_exceptList[Area].Contains(cat.Attributes["value"].Value)) {
                            // The category URL is the empty keyword search plus "&url=" and the
                            // option value.
                            string catUrl = _Query + "&url=" + cat.Attributes["value"].Value;
                            SiteCategory sub = new SiteCategory(_CategoryNodeDoc, "L0");
                            sub["name"] = HtmlDoc.Decode(cat.InnerText.Trim());
                            sub["url"]  = catUrl;

                            // Each department's progress is divided by the option count minus one
                            // before it is added to total. Example: 21 options give each
                            // department a divisor of 20. Subcategories start at level 1 and go
                            // down to MaxDepth.
                            var subcategory = !_ReplaceDepartmentName.ContainsKey(cat.InnerText.Trim()) || !_ReplaceDepartmentName[cat.InnerText.Trim()].ContainsKey(Area) ? LoadSubCategory(sub["name"], sub["url"], 1, MaxDepth, delta => { lock(_myLock) { total += delta / (_category.Count - 1); } ProgressChanged(total); }) :
                            LoadSelectedCategory(sub["url"], _ReplaceDepartmentName[cat.InnerText.Trim()], 1, MaxDepth, delta => { lock(_myLock) { total += delta / (_category.Count - 1); } ProgressChanged(total); });

                            if (subcategory.Count() > 0)
                                foreach (var subcat in subcategory)
                                    sub.AppendChild(subcat);
                            Trace.WriteLine(string.Format("[{0}:({2})] {1}", sub["name"], sub["url"], sub.Depth));
                            dir1.Add(sub);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // An error ends the load with no tree, so a partial one is neither kept,
                // exported nor reported as loaded.
                dir1.Clear();
            }

            // Sorting puts departments in name order whatever order the dropdown listed them in.
            dir1.Sort(CompareByCategoryName);
            // The sorted array is appended to _Category even when it is empty.
            _Category.Add(dir1.ToArray());

            // The tree is written to the per-area XML file only when the "Xml" setting under
            // "amazon.com" is "True" and departments were loaded.
            if (dir1.Count > 0 && _setting["amazon.com", "Xml"].Equals("True"))
            {
                CategoryExportXml(Xml);
            }

            
            // True only when at least one department was loaded.
            return dir1.Count > 0;
        }
        /// <summary>
        /// Flattens a category into pieces that can each be paged in full. A node with children is
        /// expanded through them and then added itself, after its descendants. A leaf is fetched,
        /// and its result count decides whether it is kept, replaced by the next level of
        /// subcategories, or split by price band. Any failure returns the pieces found so far.
        /// </summary>
        private List<SiteCategory> ScrapSubGetList(SiteCategory category) {
            List<SiteCategory> _list = new List<SiteCategory>();
            try {
                if (category.SubCategory.Count > 0) {
                    foreach(var sub in category.SubCategory) {
                        _list.AddRange(ScrapSubGetList(sub));
                    }
                    _list.Add(category);
                }
                else {
                    // The leaf page is fetched to read its count and items per page into the
                    // shared ResultNum.
                    var doc = htmldoc.Get(category["url"], "UTF-8");
                    HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                    int countPerPage = 0;
                    ResultNum = GetResultNum(body, out countPerPage);
                    // A leaf showing no count is expanded one level. The level comes from the node
                    // name: "L2" gives 2, so LoadSubCategory reads level 2 only. Each child found
                    // is flattened in turn.
                    if (ResultNum == 0) {
                        int level;
                        int.TryParse(category.Name.Replace("L", ""), out level);
                        var sub = LoadSubCategory(category["name"], category["url"], level, level+1, null);
                        if (sub != null && sub.Count() > 0) {
                            foreach(var subsub in sub) {
                                _list.AddRange(ScrapSubGetList(subsub));
                            }
                        }
                    }
                    else if(ResultNum <= countPerPage*MaxPage) {
                        _list.Add(category);
                    }
                    else {
                        // Too large: the price refinement bands of this page are loaded as level-0
                        // nodes, via the single-heading overload because _Price maps each nation
                        // to one string.
                        var price = LoadSelectedCategory(category["url"], _Price, 0);
                        if (price.Count() > 0) {
                            foreach (var p in price) {
                                try {
                                    // A band shown without a count has its page fetched. That
                                    // gives the count, and replaces the band's URL with the
                                    // pagination base from GetPageResultNum.
                                    if (p["count"].Length == 0) {
                                        var pageurl = p["url"];
                                        p["count"] = GetPageResultNum(ref pageurl, out countPerPage).ToString();
                                        p["url"] = pageurl;
                                    }
                                    // Bands above 90% of the page limit are cut into price
                                    // sub-ranges. Example: at 24 per page the threshold is 8640.
                                    // Each sub-range URL becomes an L1 node with the band's name;
                                    // smaller bands are kept whole.
                                    if (int.Parse(p["count"]) > countPerPage*MaxPage*0.9) {
                                        foreach (var pp in MakePriceCategory(p))
                                        {
                                            SiteCategory tmp = new SiteCategory(_CategoryNodeDoc, "L1");
                                            tmp["name"] = p["name"];
                                            tmp["url"] = pp;
                                            _list.Add(tmp);
                                        }
                                    }
                                    else {
                                        _list.Add(p);
                                    }
                                }
                                catch (Exception ex) {
                                    // A band whose count cannot be parsed is logged with its count
                                    // text and left out.
                                    Trace.WriteLine(p["count"], "Page.Count");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
            }

            return _list;
        }
        /// <summary>
        /// Flattens the category first, then scrapes each piece in parallel and merges all records.
        /// </summary>
        private List<Record> ScrapSub(SiteCategory category, bool briefOnly)
        {
            List<Record> result = new List<Record>();
            try
            {
                List<SiteCategory> _list = ScrapSubGetList(category);
                // With no pieces the degree is 0, which ParallelOptions rejects; the catch then
                // returns the empty result.
                Parallel.ForEach(_list, new ParallelOptions {MaxDegreeOfParallelism = Math.Min(_list.Count(), MaxDegreeOfParallelism)}, (sub, state) =>
                {
                    var records = DoScrap(sub, briefOnly);
                    // Pieces finish on different threads, so the shared result list is appended
                    // under its own lock.
                    lock (result)
                    {
                        result.AddRange(records);
                    }
                    // A full collection is forced after each piece, as each piece's parsed pages
                    // are no longer needed.
                    GC.Collect();
                    if (IsStopRequested && !state.IsStopped) {
                        state.Stop();
                    }
                });
            }
            catch (Exception ex)
            {
            }
            return result;
        }
        #endregion
        #region 爬虫取得类
        /// <summary>
        /// 利用分类爬虫
        /// </summary>
        /// <param name="category">分类</param>
        /// <returns>搜索结果队列</returns>
        public override List<Record> Scrap(SiteCategory category)
        {
            // Full scrape: each result gets its details loaded through DoScrapSubDetail.
            NewRequst();
            return ScrapSub(category, false);
        }
        /// <summary>
        /// 根据分类获取ASIN码
        /// </summary>
        /// <param name="category">品类</param>
        /// <returns>ASIN码队列</returns>
        public List<Record> DoSearchAsinFromCategory(SiteCategory category)
        {
            // Brief scrape: records are built from the result node's ASIN and link only, through
            // DoScrapSubBrief.
            NewRequst();
            return ScrapSub(category, true);
        }
        /// <summary>
        /// 抓取单个分类
        /// </summary>
        /// <param name="category">分类</param>
        /// <param name="briefOnly">是否只取概要</param>
        /// <returns>搜索结果队列</returns>
        private List<Record> DoScrap(SiteCategory category, bool briefOnly)
        {
            // Decides which URLs cover this category within the page limit, then pages through
            // each one in parallel.
            List<Record> _Result = new List<Record>();
            List<string> urlList = new List<string>();
            string url = category["url"];
            try
            {
                var doc = htmldoc.Get(url, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                int countPerPage = 0;
                // The count and page size of the category page decide whether it can be paged
                // directly.
                ResultNum = GetResultNum(body, out countPerPage);
                if (ResultNum == 0)
                {
                    // A category with no results reports completion and returns no records.
                    ProgressChanged(100.0, null);
                    return _Result;
                }
                if (ResultNum <= countPerPage * MaxPage)
                {
                    urlList.Add(url);
                }
                else
                {
                    // An oversized category is replaced by its next level. Each subcategory is
                    // flattened by ScrapSubGetList, and only the URLs of the resulting pieces are
                    // kept.
                    int level;
                    int.TryParse(category.Name.Replace("L", ""), out level);
                    var sub = LoadSubCategory(category["name"], category["url"], level, level + 1, null);
                    if (sub != null && sub.Count() > 0)
                    {
                        foreach (var subcat in sub)
                        {
                            urlList.AddRange(ScrapSubGetList(subcat).Select(s => s["url"]));
                        }
                    }
                }
                // The shared SearchResults list is emptied before paging this category. The brief
                // and detail readers use it to skip ASINs already collected; categories run in
                // parallel, so it is emptied and read under _myLock.
                lock (_myLock)
                {
                    SearchResults.Clear();
                }
                Parallel.ForEach(urlList, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(MaxDegreeOfParallelism, urlList.Count) }, (pageUrl, state) =>
                {
                    int perPage;
                    // GetPageResultNum reads the count for this URL and rewrites pageUrl to the
                    // pagination base, so that "&page=N" can be appended.
                    int total = GetPageResultNum(ref pageUrl, out perPage);
                    // Page count is 1 + total / per page. For example, 250 results at 24 per page
                    // give 11 pages. A total that divides exactly still asks for one extra page. A
                    // page whose count could not be read (per page 0) gives no records.
                    var records = perPage == 0 ? new List<Record>() : DoScrapSub(pageUrl, 1 + total / perPage, briefOnly, category["name"]);
                    // URLs are paged on parallel threads, so their records are merged under a lock
                    // on _Result.
                    lock (_Result)
                    {
                        _Result.AddRange(records);
                    }
                    if (IsStopRequested && !state.IsStopped)
                    {
                        state.Stop();
                    }
                });
                // With no records collected, completion is reported here, since no record reported
                // progress.
                if (_Result.Count == 0)
                {
                    ProgressChanged(100.0, null);
                }
            }
            catch (Exception ex)
            {
            }
            return _Result;
        }
        /// <summary>
        /// 抓取结果概要
        /// </summary>
        /// <param name="subset">结果节点</param>
        /// <param name="category">分类名</param>
        /// <returns>搜索结果队列</returns>
        private List<Record> DoScrapSubBrief(IEnumerable<HtmlNode> subset, string category = "")
        {
            // Builds records from the result nodes one at a time without loading product details.
            // The node's "name" attribute is the ASIN and the image link is the product URL.
            List<Record> _list = new List<Record>();
            foreach (HtmlNode result in subset)
            {
                try
                {
                    // Nodes with no image-container link are passed over.
                    HtmlNode a = result.SelectSingleNode("./div[@class = \"image imageContainer\"]/a");
                    if (a != null)
                    {
                        Record known;
                        lock (_myLock)
                        {
                            // Only records merged into SearchResults by finished DoScrapSub
                            // workers are seen here, so the same ASIN twice within one worker's
                            // pages is not caught by this check.
                            known = SearchResults.Find(s => s.ID[Code.ASIN].Equals(result.Attributes["name"].Value));
                        }
                        if (known == null)
                        {
                            using (AmazonRecord record = new AmazonRecord(this, result.Attributes["name"].Value, Area, HtmlDoc.Decode(a.Attributes["href"].Value), category))
                            {
                                if (_restTime > 0)
                                {
                                    Thread.Sleep((int)(_restTime * 1000));
                                }
                                _list.Add(record);
                                // Each record is reported with ResultNum, the last count parsed,
                                // as the total.
                                ProgressChanged(ResultNum, record);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
            return _list;
        }
        /// <summary>
        /// 抓取结果详细
        /// </summary>
        /// <param name="subset">结果节点</param>
        /// <param name="category">分类名</param>
        /// <returns>搜索结果队列</returns>
        private List<Record> DoScrapSubDetail(IEnumerable<HtmlNode> subset, string category = "")
        {
            // Loads the details of each result node in parallel, up to twice
            // MaxDegreeOfParallelism, and keeps only the records whose detail load succeeds.
            List<Record> _list = new List<Record>();
            object _lockDoSearchSub = new object();
            Parallel.ForEach(subset, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(subset.Count(), MaxDegreeOfParallelism * 2) }, (result, state) =>
            {
                try
                {
                    HtmlNode a = result.SelectSingleNode("./div[@class = \"image imageContainer\"]/a");
                    if (a != null)
                    {
                        Record known;
                        lock (_myLock)
                        {
                            // The ASIN is taken from the node's "name" attribute and checked
                            // against records already collected for this category.
                            known = SearchResults.Find(s => s.ID[Code.ASIN].Equals(result.Attributes["name"].Value));
                        }
                        if (known == null)
                        {
                            using (AmazonRecord record = new AmazonRecord(this, Area, result, category))
                            {
                                if (_restTime > 0)
                                {
                                    Thread.Sleep((int)(_restTime * 1000));
                                }
                                // RefreshDetails(true) fetches the product; a false result drops
                                // the record without reporting it.
                                if (record.RefreshDetails(true))
                                {
                                    // The list is local but filled from several threads, so
                                    // additions go through a lock owned by this call.
                                    lock (_lockDoSearchSub)
                                    {
                                        if (!state.IsStopped)
                                        {
                                            _list.Add(record);
                                            ProgressChanged(ResultNum, record);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            });
            return _list;
        }
        /// <summary>
        /// 逐页抓取
        /// </summary>
        /// <param name="url">分类地址</param>
        /// <param name="pages">页数</param>
        /// <param name="briefOnly">是否只取概要</param>
        /// <param name="category">分类名</param>
        /// <returns>搜索结果队列</returns>
        private List<Record> DoScrapSub(string url, int pages, bool briefOnly, string category = "")
        {
            // Reads pages 1 to pages of the given listing in parallel. Each worker collects into
            // its own list, and lists are merged when the worker ends.
            List<Record> result = new List<Record>();
            try
            {
                // Parallel.For takes an exclusive upper bound, so pages + 1 makes page pages the
                // last one read. The thread-local list carries over every page the same worker
                // handles.
                Parallel.For(1, pages + 1, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(pages, MaxDegreeOfParallelism) },
                    () => new List<Record>(),
                    (page, loop, _list) =>
                    {
                        try
                        {
                            // The URL is the pagination base from GetPageResultNum, with no page
                            // parameter, plus "&page=N".
                            string pageUrl = url + string.Format("&page={0}", page);
                            var doc = htmldoc.Get(pageUrl, "UTF-8");
                            if (doc == null || doc.DocumentNode == null)
                                throw new Exception();
                            HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                            var resultDivs = body.SelectNodes(".//div").Where(d =>
                                d.Id != null && (d.Id.Equals("atfResults") || d.Id.Equals("btfResults") || d.Id.Equals("mainResults")));
                            foreach (HtmlNode resultDiv in resultDivs)
                            {
                                var items = resultDiv.SelectNodes("./div").Where(d => d.Id != null && d.Id.StartsWith("result_"));
                                // briefOnly picks the brief reader, which does not fetch product
                                // pages, or the detail reader, which fetches each product.
                                if (briefOnly)
                                {
                                    _list.AddRange(DoScrapSubBrief(items, category));
                                }
                                else
                                {
                                    _list.AddRange(DoScrapSubDetail(items, category));
                                }
                            }
                            if (IsStopRequested && !loop.IsStopped)
                            {
                                loop.Stop();
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        // A failing page adds nothing, but the worker's list so far is still
                        // passed on.
                        return _list;
                    },
                    _list =>
                    {
                        // Each worker's records are merged into SearchResults and this call's
                        // result under _myLock when the worker finishes.
                        lock (_myLock)
                        {
                            SearchResults.AddRange(_list);
                            result.AddRange(_list);
                        }
                    });
            }
            catch (Exception ex)
            {
            }
            return result;
        }
        #endregion
        #region 细分类检索
        /// <summary>
        /// 品类搜索
        /// </summary>
        /// <param name="category">品类</param>
        /// <returns>搜索结果队列</returns>
        public override IEnumerable<SiteCategory> Category(SiteCategory category)
        {

            // The level comes from the "L<digits>" node name, such as "L2" giving 2. A bare "L" or
            // no match leaves level 0. Only that one level of subcategories is loaded.
            Regex reg = new Regex(@"L[0-9]*");
            Match match = reg.Match(category.Name);
            int level = 0;
            if (match.Success)
            {
                int.TryParse(match.Value.Replace("L", ""), out level);
            }
            return LoadSubCategory(category["name"], category["url"], level, level+1, null);
        }
        /// <summary>
        /// True when the heading text starts with any department word listed for the current Area.
        /// </summary>
        private bool _chkIsDepartment(string name)
        {
            bool result = false;
            foreach (string dep in _Department[Area])
            {
                if(name.StartsWith(dep))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Builds L0 categories from the department refinements of a keyword search. progress per
        /// item goes to report when the item's worker finishes.
        /// </summary>
        public override IEnumerable<SiteCategory> Division(string keywords, Action<double> report)
        {
            NewRequst();
            // Spaces become '+', so "red shoe" searches "red+shoe".
            string url = _Query + keywords.Replace(" ", "+");
            List<SiteCategory> _list = new List<SiteCategory>();
            try
            {
                var doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                // 所有分類
                var refinements = from div in body.SelectNodes(".//div")
                                  where div.Id != null && div.Id.Equals("refinements")
                                  select div;
                // Only a page with exactly one refinements div is read; any other count gives an
                // empty list.
                if (refinements != null && refinements.Count() == 1)
                {
                    var department = refinements.First();
                    // Only headings and lists that are direct children of the refinements div
                    // count.
                    var _h2Array = department.SelectNodes("./h2").Where(h => h.ParentNode.Equals(department)).ToArray();
                    var _uleft = department.SelectNodes("./ul").Where(ul => ul.ParentNode.Equals(department)).ToArray();

                    for (int i = 0; i < _h2Array.Count(); i++)
                    {
                        if (_chkIsDepartment(_h2Array[i].InnerText))
                        {
                            // A list belongs to heading i when it starts at or after the heading
                            // and at or before the next heading. For the last heading, the list
                            // must fall within the div's inner HTML. Lists with the exact style
                            // "display:none;" are ignored. Example: headings at 100 and 500 take
                            // lists at 120 and 300, while a list at 600 belongs to the second
                            // heading.
                            var temp = _uleft.Where(u =>
                                u.StreamPosition >= _h2Array[i].StreamPosition &&
                                (((i + 1 < _h2Array.Count()) &&
                                u.StreamPosition <= _h2Array[i + 1].StreamPosition) ||
                                ((i + 1 >= _h2Array.Count()) && u.StreamPosition <= department.StreamPosition + department.InnerHtml.Length)) &&
                                (!u.Attributes.Contains("style") || (u.Attributes.Contains("style") && !u.Attributes["style"].Value.Equals("display:none;")))).ToArray();
                            if (temp.Count() > 0)
                            {
                                HtmlNode ul = temp[0];
                                // Items of the later lists are appended to the first list, so the
                                // selection below sees them all as one list.
                                for (int j = 1; j < temp.Count(); j++)
                                {
                                    foreach (HtmlNode li in temp[j].ChildNodes)
                                    {
                                        ul.AppendChild(li);
                                    }
                                }
                                // Only items whose link wraps one of the three refinement-link
                                // span classes become categories.
                                var liCollection = ul.SelectNodes("./li").Where(s => 
                                    s.SelectSingleNode("./a/span[@class = \"boldRefinementLink\"]") != null ||
                                    s.SelectSingleNode("./a/span[@class = \"refinementLink\"]") != null ||
                                    s.SelectSingleNode("./a/span[@class = \"childRefinementLink\"]") != null);
                                object _lock = new object();
                                // Each worker starts progress at 0.0 and adds each item's share.
                                // The final delegate passes a worker's sum to report under a lock.
                                Parallel.ForEach(liCollection, () => { return 0.0; }, 
                                    (li, loop, n) =>
                                    {
                                        double ret = 0;
                                        try
                                        {
                                            HtmlNode a = li.SelectSingleNode("./a[1]");
                                            SiteCategory _sub = new SiteCategory(_CategoryNodeDoc, "L0");
                                            _sub["name"] = HtmlDoc.Decode(a.InnerText).Trim();
                                            _sub["url"] = Site + HtmlDoc.Decode(a.Attributes["href"].Value);
                                            // Each item's progress is divided by the item count.
                                            // Subcategories start at level 1; deeper levels follow
                                            // MaxDepth inside LoadSubCategoryUl.
                                            var subcategory = LoadSubCategory(_sub["name"], _sub["url"], 1, 2, delta => { ret += delta / liCollection.Count(); });

                                            if (subcategory.Count() > 0)
                                                foreach (var subcat in subcategory)
                                                    _sub.AppendChild(subcat);
                                            // Items are built on parallel threads, so the result
                                            // list is appended under a lock on itself.
                                            lock (_list)
                                            {
                                                _list.Add(_sub);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                        }
                                        return ret;
                                    }, delta => {
                                        if(report != null) {
                                            lock (_lock) {
                                                report(delta);
                                            }
                                        }
                                    });
                                // Only the first department heading that has visible lists is
                                // read.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Categories are added in thread completion order, so sorting by name makes the result
            // order stable.
            _list.Sort(CompareByCategoryName);
            return _list;
        }
        #endregion
        #region 工具类
        /// <summary>
        /// 获取品类地址
        /// </summary>
        /// <param name="category">品类名</param>
        /// <returns>品类地址</returns>
        private string GetUrl(string category)
        {
            // Builds a department search URL from an alias. Example: "books" gives _Query +
            // "&url=search-alias=books".
            return _Query + "&url=search-alias=" + category;
        }
        /// <summary>
        /// 获取排序标签
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private IDictionary<string, string> GetSortByTags(string url)
        {
            // Maps each option text of the sort dropdown to its value. A repeated option text
            // makes Dictionary.Add throw, and the tags read before it are returned.
            var tags = new Dictionary<string, string>();
            try
            {
                var doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                var sort = body.SelectSingleNode(".//select[@class = \"sortByDropdown\"]");
                if(sort != null) {
                    foreach (var s in sort.SelectNodes(".//option")) {
                        tags.Add(HtmlDoc.Decode(s.InnerText), s.Attributes["value"].Value);
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return tags;
        }
        /// <summary>
        /// 获取页面结果数并取得分页地址
        /// </summary>
        /// <param name="url">页面地址(返回分页地址)</param>
        /// <param name="numberPerPage">每页件数</param>
        /// <returns>结果数</returns>
        private int GetPageResultNum(ref string url, out int numberPerPage)
        {
            // Returns the page's result count. On failure both the count and the page size stay 0.
            int result = 0;
            numberPerPage = 0;
            try
            {
                var doc = htmldoc.Get(url, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                result = GetResultNum(body, out numberPerPage);
                // The first numbered page link is taken as the template for later pages.
                HtmlNode link = body.SelectSingleNode(".//span[@class = \"pagnLink\"]/a[@href]");
                if (link != null)
                {
                    // A relative href is made absolute with Site. "&page=2" is removed so the
                    // caller can append "&page=N" for any page. With no link, url is left as
                    // passed.
                    url = HtmlDoc.Decode(link.Attributes["href"].Value);
                    if (!url.StartsWith("http://"))
                    {
                        url = Site + url;
                    }
                    url = url.Replace("&page=2", "");
                }
            }
            catch (Exception ex)
            {
            }
            return result;
        }
        /// <summary>
        /// Public entry point: the object must be an HtmlNode page body, or the cast throws.
        /// </summary>
        public override int GetResultNum(object obj)
        {
            NewRequst();
            int numberPerPage;
            return GetResultNum((HtmlNode)obj, out numberPerPage);
        }
        /// <summary>
        /// 获取结果数
        /// </summary>
        /// <param name="body">页面body</param>
        /// <param name="numberPerPage">每页件数</param>
        /// <returns>结果数</returns>
        private int GetResultNum(HtmlNode body, out int numberPerPage)
        {
            // Reads the total result count and items per page from the first div with id "topBar".
            // Both stay 0 when that div has no h2 with id and class "resultCount", or when no
            // pattern matches.
            int result = 0;
            numberPerPage = 0;
            foreach (HtmlNode div in body.SelectNodes(".//div"))
            {
                if (div.Id != null && div.Id.Equals("topBar"))
                {
                    bool hasCount = false;
                    var counts = div.SelectNodes(".//h2").Where(rec => rec.Id != null && rec.Id == "resultCount");
                    if (counts != null)
                    {
                        foreach (HtmlNode count in counts)
                        {
                            if (count.Attributes.Contains("class") && count.Attributes["class"].Value.Equals("resultCount"))
                            {
                                hasCount = true;
                            }
                        }
                    }
                    if (!hasCount)
                    {
                        break;
                    }
                    // Newlines, spaces and commas are removed before matching, so "Showing 1-24 of
                    // 5,000 Results" becomes "Showing1-24of5000Results".
                    string text = div.InnerText.Trim(new char[] { '\n', ',', ' ' }).Replace("\n", "").Replace(" ", "").Replace(",", "");
                    numberPerPage = result = 0;
                    switch (Area)
                    {
                        case Nation.Japan:
                            if (text.Contains("から") && text.Contains("まで"))
                            {
                                // Markers split the text into total, first and last item. For
                                // "検索結果1234件中1件から24件までを表示", the parts are ["1234", "1", "24"],
                                // giving a total of 1234 and 24 - (1 - 1) = 24 per page.
                                string[] values = text.Split(new string[] { "検索結果", "件中", "件から", "件までを表示" }, StringSplitOptions.RemoveEmptyEntries);
                                result = int.Parse(values[0]);
                                numberPerPage = int.Parse(values[2]) - (int.Parse(values[1]) - 1);
                            }
                            else
                            {
                                // A single-page result states only one number, which is used as
                                // both the total and the page size.
                                string[] values = text.Split(new string[] { "件の検索結果を表示" }, StringSplitOptions.RemoveEmptyEntries);
                                numberPerPage = result = int.Parse(values[0]);
                            }
                            break;
                        case Nation.Canada:
                        case Nation.UnitedKingdom:
                        case Nation.UnitedStates:
                            {
                                // Example: "Showing25-48of5000Results" splits into ["25", "48",
                                // "5000"], giving a total of 5000 and 48 - 24 = 24 per page. The
                                // Japan, English and Italy branches have no try, so a parse error
                                // reaches the caller.
                                Match match = Regex.Match(text, "Showing[0-9 ]*-[0-9 ]*of[0-9,]*Results");
                                if (match.Success)
                                {
                                    string[] values = match.Value.Replace("Showing", "").Replace("Results", "").Trim().Split(new string[] { "-", "of" }, StringSplitOptions.RemoveEmptyEntries);
                                    result = int.Parse(values[2]);
                                    numberPerPage = int.Parse(values[1]) - (int.Parse(values[0]) - 1);
                                }
                                else
                                {
                                    // A single-page text such as "Showing12Results" sets both
                                    // values to 12.
                                    match = Regex.Match(text, "Showing[0-9 ]*Results");
                                    if (match.Success)
                                    {
                                        string value = match.Value.Replace("Showing", "").Replace("Results", "").Trim();
                                        numberPerPage = result = int.Parse(value);
                                    }
                                }
                                break;
                            }
                        case Nation.Italy:
                            {
                                // The total may carry dot thousands separators. Example:
                                // "1-24di1.234risultati" splits into ["1", "24", "1.234"], and the
                                // dots are removed to give 1234.
                                Match match = Regex.Match(text, "[0-9 ]*-[0-9 ]*di.*?risultati");
                                if (match.Success)
                                {
                                    string[] values = match.Value.Split(new string[] { "-", "di", "risultati" }, StringSplitOptions.RemoveEmptyEntries);
                                    result = int.Parse(values[2].Replace(".", ""));
                                    numberPerPage = int.Parse(values[1]) - (int.Parse(values[0]) - 1);
                                }
                                else
                                {
                                    // A single-page text such as "Mostra12risultati" sets both
                                    // values to 12.
                                    match = Regex.Match(text, "Mostra[0-9 ]*risultati");
                                    if (match.Success)
                                    {
                                        string[] values = match.Value.Split(new string[] { "Mostra", "risultati" }, StringSplitOptions.RemoveEmptyEntries);
                                        numberPerPage = result = int.Parse(values[0]);
                                    }
                                }
                                break;
                            }
                        case Nation.China:
                            try
                            {
                                // Example: "显示：1-24条，共5000条" splits into ["1", "24", "5000"]. The
                                // China, Germany and France branches catch their own parse errors
                                // and leave both values at 0.
                                Match match = Regex.Match(text, "显示：[0-9 ]*-[0-9 ]*条，共[0-9,]*条");
                                if (match.Success)
                                {
                                    string[] values = match.Value.Split(new string[] { "显示：", "-", "条，共", "条" }, StringSplitOptions.RemoveEmptyEntries);
                                    result = int.Parse(values[2]);
                                    numberPerPage = int.Parse(values[1]) - (int.Parse(values[0]) - 1);
                                }
                                else
                                {
                                    // The single-page form gives one number, used for both the
                                    // total and the page size.
                                    match = Regex.Match(text, "显示所有[0-9 ]*个结果");
                                    if (match.Success)
                                    {
                                        string[] values = match.Value.Split(new string[] { "显示所有", "个结果" }, StringSplitOptions.RemoveEmptyEntries);
                                        numberPerPage = result = int.Parse(values[0]);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                            break;
                        case Nation.Germany:
                            try
                            {
                                // Example: "1-24von12.345Ergebnissen" gives a total of 12345,
                                // after dots are removed, and 24 per page.
                                Match match = Regex.Match(text, "[0-9 ]*-[0-9 ]*von[0-9\\.]*Ergebnissen");
                                if (match.Success)
                                {
                                    string[] values = match.Value.Split(new string[] { "-", "von", "Ergebnissen" }, StringSplitOptions.RemoveEmptyEntries);
                                    result = int.Parse(values[2].Replace(".", ""));
                                    numberPerPage = int.Parse(values[1]) - (int.Parse(values[0]) - 1);
                                }
                                else
                                {
                                    // Two single-page forms are tried in turn, "NErgebnisse" and
                                    // then "NTreffer".
                                    match = Regex.Match(text, "[0-9]+Ergebnisse");
                                    if (match.Success)
                                    {
                                        string[] values = match.Value.Split(new string[] { "Ergebnisse" }, StringSplitOptions.RemoveEmptyEntries);
                                        numberPerPage = result = int.Parse(values[0]);
                                    }
                                    else
                                    {
                                        match = Regex.Match(text, "[0-9 ]+Treffer");
                                        if (match.Success)
                                        {
                                            string[] values = match.Value.Split(new string[] { "Treffer" }, StringSplitOptions.RemoveEmptyEntries);
                                            numberPerPage = result = int.Parse(values[0]);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                            break;
                        case Nation.France:
                            try
                            {
                                // Non-breaking spaces, which the earlier cleanup leaves, are
                                // removed for this match only. Example: "sultats1-24sur5000" gives
                                // 5000 and 24 per page.
                                Match match = Regex.Match(text.Replace("\u00A0", ""), "sultats[0-9]*-[0-9]*sur[0-9]*");
                                if (match.Success)
                                {
                                    string[] values = match.Value.Split(new string[] { "sultats", "-", "sur" }, StringSplitOptions.RemoveEmptyEntries);
                                    result = int.Parse(values[2].Replace(".", ""));
                                    numberPerPage = int.Parse(values[1]) - (int.Parse(values[0]) - 1);
                                }
                                else
                                {
                                    // The single-page fallback matches against the text with
                                    // non-breaking spaces still in it.
                                    match = Regex.Match(text, "[0-9]+sultats");
                                    if (match.Success)
                                    {
                                        string[] values = match.Value.Split(new string[] { "sultats" }, StringSplitOptions.RemoveEmptyEntries);
                                        numberPerPage = result = int.Parse(values[0]);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                            break;
                        // Brazil, Spain, India and any other area have no parser and throw, which
                        // the callers' catch blocks absorb.
                        default:
                            Trace.WriteLine(Area.ToString() + "is unsupported!");
                            throw new NotSupportedException(Area.ToString() + "is unsupported!");
                    }
                    // Only the first topBar div is examined.
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Turns the items of one refinement list into categories at the given level. Items before
        /// the first one matching categoryName are skipped; that item and every later one are
        /// taken. An empty name takes all items.
        /// </summary>
        private List<SiteCategory> LoadSubCategoryUl(HtmlNode ul, string categoryName, int level, Action<double> report)
        {
            List<SiteCategory> _list = new List<SiteCategory>();
            bool flag = false;
            int exceptCnt = 0;
            foreach (HtmlNode li in ul.SelectNodes("./li"))
            {
                // The match is checked in both directions, so a list item "Books" matches the name
                // "Books & Magazines", and the reverse also matches.
                if (!flag && (
                    categoryName.Equals(string.Empty) ||
                    HtmlDoc.Decode(li.InnerText.Trim()).Contains(categoryName) ||
                    categoryName.Contains(HtmlDoc.Decode(li.InnerText.Trim())))) {
                    flag = true;
                }
                else if (categoryName.Contains("・")||categoryName.Contains("＆")||categoryName.Contains("&") || categoryName.Contains(",")) {
                    // A compound name is split on "・", "＆", "&" or ",", and the item matches if it
                    // contains either of the first two parts. A name with only one part after
                    // splitting makes the index throw.
                    string[] categoryNames = categoryName.Split(new string[]{"・", "＆", "&", ","}, StringSplitOptions.RemoveEmptyEntries);
                    if (!flag && (HtmlDoc.Decode(li.InnerText.Trim()).Contains(categoryNames[0]) || HtmlDoc.Decode(li.InnerText.Trim()).Contains(categoryNames[1])))
                    {
                        flag = true;
                    }
                }
                else if (Area == Nation.China && categoryName.Contains("\\") || categoryName.Contains("/")) {
                    // Names containing a slash, and names in China containing a backslash, are
                    // matched the same way on their first two parts.
                    string[] categoryNames = categoryName.Split(new string[]{"\\", "/"}, StringSplitOptions.RemoveEmptyEntries);
                    if (!flag && (HtmlDoc.Decode(li.InnerText.Trim()).Contains(categoryNames[0]) || HtmlDoc.Decode(li.InnerText.Trim()).Contains(categoryNames[1])))
                    {
                        flag = true;
                    }
                }
                HtmlNode sub_ul = li.SelectSingleNode("./ul[1]");
                HtmlNode a = li.SelectSingleNode("./a[1]");
                if (flag && a != null)
                {
                    // A link with a single child node is a plain text link, and its own page is
                    // fetched for the next level.
                    if (a.ChildNodes.Count == 1) 
                    {
                        string sub_url = Site + HtmlDoc.Decode(a.Attributes["href"].Value);
                        SiteCategory category = new SiteCategory(_CategoryNodeDoc, "L" + level.ToString());
                        string text = HtmlDoc.Decode(a.InnerText.Trim());
                        // A trailing count such as "(1,234)" is cut from the name and stored as
                        // "1234" in count.
                        Regex reg = new Regex(@"\([0-9,]*\)");
                        Match match = reg.Match(text);
                        if(match.Success) {
                            text = text.Replace(match.Value, "");
                            category["count"] = match.Value.Replace("(", "").Replace(")", "").Replace(",", "");
                        }
                        category["name"] = text.Trim();
                        category["url"] = sub_url;
                        // Each item's share of progress is its children's progress divided by the
                        // items not yet excluded. Example: 10 items with none excluded give each
                        // item 1/10.
                        var sub = LoadSubCategory(category["name"], category["url"], level+1, MaxDepth, AsyncDelta => { if (report != null) report(AsyncDelta/(ul.SelectNodes("./li").Count()-exceptCnt)); });
                        if (sub.Count() > 0) {
                            foreach (var subcat in sub)
                            {
                                category.AppendChild(subcat);
                            }
                        }
                        else {
                            // An item with no children reports its whole share at once, e.g.
                            // 100/10 = 10.0.
                            if (report != null) {
                                report(100.0 / (ul.SelectNodes("./li").Count() - exceptCnt));
                            }
                        }
                        _list.Add(category);
                    }
                    else if (a.SelectSingleNode("./span[1]") != null && a.SelectSingleNode("./span[1]").Attributes["class"] != null && 
                        (a.SelectSingleNode("./span[1]").Attributes["class"].Value.Equals("refinementLink") || a.SelectSingleNode("./span[1]").Attributes["class"].Value.Equals("boldRefinementLink") || a.SelectSingleNode("./span[1]").Attributes["class"].Value.Equals("childRefinementLink"))) {
                        string sub_url = Site + HtmlDoc.Decode(a.Attributes["href"].Value);
                        SiteCategory category = new SiteCategory(_CategoryNodeDoc, "L" + level.ToString());
                        string text = HtmlDoc.Decode(a.InnerText.Trim());
                        Regex reg = new Regex(@"\([0-9,]*\)");
                        Match match = reg.Match(text);
                        if(match.Success) {
                            text = text.Replace(match.Value, "");
                            category["count"] = match.Value.Replace("(", "").Replace(")", "").Replace(",", "");
                        }
                        category["name"] = text.Trim();
                        category["url"] = sub_url;
                        var sub = (sub_ul == null) ? LoadSubCategory(category["name"], category["url"], level+1, MaxDepth, AsyncDelta => { if (report != null) report(AsyncDelta/(ul.SelectNodes("./li").Count()-exceptCnt)); }) :
                            LoadSubCategoryUl(sub_ul, string.Empty, level+1, AsyncDelta => { if (report != null) report(AsyncDelta/(ul.SelectNodes("./li").Count()-exceptCnt)); });
                        if (sub.Count() > 0)
                        {
                            foreach (var subcat in sub)
                            {
                                category.AppendChild(subcat);
                            }
                        }
                        else {
                            if (report != null) {
                                report(100.0 / (ul.SelectNodes("./li").Count() - exceptCnt));
                            }
                        }
                        _list.Add(category);
                    }
                    else {
                        // Other links are counted as excluded, which shrinks the divisor for the
                        // progress shares of later items.
                        exceptCnt++;
                    }
                }
            }
            return _list;
        }

        /// <summary>
        /// Runs the single-heading overload once for each heading name listed for Area and
        /// concatenates the results. Each run's progress is divided by the number of names and sent
        /// to ProgressChanged.
        /// </summary>
        private IEnumerable<SiteCategory> LoadSelectedCategory(string url, IDictionary<Nation, string[]> selected_category, int level = 0, int maxdepth = 1, Action<double> report = null)
        {
            List<SiteCategory> _list = new List<SiteCategory>();
            foreach(var category in selected_category[Area]) {
                _list.AddRange(LoadSelectedCategory(url, new Dictionary<Nation, string>() {{Area, category}}, level, maxdepth, delta => ProgressChanged(delta/selected_category[Area].Length)));
            }
            return _list;
        }
        /// <summary>
        /// Loads every item of the lists under the heading that starts with the given name, at the
        /// given level and without matching item names.
        /// </summary>
        private IEnumerable<SiteCategory> LoadSelectedCategory(string url, IDictionary<Nation, string> selected_category, int level = 0, int maxdepth = 1, Action<double> report = null)
        {
            List<SiteCategory> _list = new List<SiteCategory>();
            try
            {
                // Depth guard: with maxdepth above 0, a level whose next level would exceed it
                // returns empty. Example: level 0 with maxdepth 1 loads, level 1 does not. A stop
                // request also returns empty.
                if (maxdepth > 0 && level + 1 > maxdepth || IsStopRequested)
                    return _list;
                var doc = htmldoc.Get(url, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                // Two page layouts are handled. With leftNavContainer, headings are h2 inside
                // refinements divs; otherwise they are h3 inside leftNav/left_nav divs.
                var searchString = body.SelectSingleNode(".//div[@id = \"leftNavContainer\"]") != null ? "./h2" : "./h3";
                // A. 所有分類 (div Id as "refinements")
                var refinements = body.SelectSingleNode(".//div[@id = \"leftNavContainer\"]") != null ? body.SelectNodes(".//div[@id = \"leftNavContainer\"]/div[@id = \"refinements\"]") : body.SelectNodes(".//div[@id = \"leftNav\"]/div[@class = \"left_nav\"]");
                if (refinements != null) {
                    for (int rno = 0; rno < refinements.Count; rno++)
                    {
                        var department = refinements[rno];
                        var _h2Array = department.SelectNodes(searchString).Where(h => h.ParentNode.Equals(department)).ToArray();
                        var _uleft = department.SelectNodes("./ul").Where(ul => ul.ParentNode.Equals(department)).ToArray();
                        // Each block is checked for a matching heading, so several blocks can add
                        // lists.
                        if (_h2Array.Where(h => HtmlDoc.Decode(h.InnerText).StartsWith(selected_category[Area])).Count() > 0)
                        {
                            for (int i = 0; i < _h2Array.Count(); i++)
                            {
                                if (HtmlDoc.Decode(_h2Array[i].InnerText).StartsWith(selected_category[Area]))
                                {
                                    // Same window as elsewhere: visible lists placed between this
                                    // heading and the next one, or the end of the block for the
                                    // last heading.
                                    var temp = _uleft.Where(u =>
                                        u.StreamPosition >= _h2Array[i].StreamPosition &&
                                        (((i + 1 < _h2Array.Count()) && u.StreamPosition <= _h2Array[i + 1].StreamPosition) ||
                                        ((i + 1 >= _h2Array.Count()) && u.StreamPosition <= department.StreamPosition + department.InnerHtml.Length)) &&
                                        (!u.Attributes.Contains("style") || (u.Attributes.Contains("style") && !u.Attributes["style"].Value.Equals("display:none;")))).ToArray();
                                    HtmlNode ul = null;

                                    if (temp.Count() > 0)
                                    {
                                        ul = temp[0];
                                        for (int j = 1; j < temp.Count(); j++)
                                        {
                                            foreach (HtmlNode li in temp[j].ChildNodes)
                                            {
                                                ul.AppendChild(li);
                                            }
                                        }
                                        // The merged list is read with an empty name, so every
                                        // item is taken. Progress is divided by the number of
                                        // lists merged.
                                        _list.AddRange(LoadSubCategoryUl(ul, string.Empty, level, delta => { if (report != null) report(delta / temp.Count()); }));
                                    }
                                    // Only the first matching heading in each block is used.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure logs the URL and returns whatever was added before it.
                Trace.WriteLine(url, "Debug:");
            }
            finally
            {
                GC.Collect();
            }
            return _list;
        }
        /// <summary>
        /// Reads the price refinement block of a page into level-1 categories, with no progress
        /// reporting.
        /// </summary>
        private IEnumerable<SiteCategory> LoadPriceCategory(string url)
        {
            List<SiteCategory> _list = new List<SiteCategory>();
            try
            {
                var doc = htmldoc.Get(url, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                var refinements = from div in body.SelectNodes(".//div")
                                  where div.Id != null && div.Id.Equals("refinements")
                                  select div;
                if (refinements != null && refinements.Count() == 1)
                {
                    var priceRef = refinements.First().ChildNodes;
                    if (priceRef.Where(s => s.InnerText.StartsWith(_Price[Area])) != null)
                    {
                        // Continues only when a child of the refinements div starts with this
                        // nation's price word.
                        if (refinements.First().ChildNodes.Where(s => s.InnerText.StartsWith(_Price[Area])).Count() > 0)
                        {
                            var department = refinements.First();
                            var _h2Array = department.SelectNodes("./h2").Where(h => h.ParentNode.Equals(department)).ToArray();
                            var _uleft = department.SelectNodes("./ul").Where(ul => ul.ParentNode.Equals(department)).ToArray();

                            for (int i = 0; i < _h2Array.Count(); i++)
                            {
                                if (_h2Array[i].InnerText.StartsWith(_Price[Area]))
                                {
                                    var temp = _uleft.Where(u =>
                                        u.StreamPosition >= _h2Array[i].StreamPosition &&
                                        (((i + 1 < _h2Array.Count()) &&
                                        u.StreamPosition <= _h2Array[i + 1].StreamPosition) ||
                                        ((i + 1 >= _h2Array.Count()) && u.StreamPosition <= department.StreamPosition + department.InnerHtml.Length)) &&
                                        (!u.Attributes.Contains("style") || (u.Attributes.Contains("style") && !u.Attributes["style"].Value.Equals("display:none;")))).ToArray();
                                    if (temp.Count() > 0)
                                    {
                                        HtmlNode ul = temp[0];
                                        for (int j = 1; j < temp.Count(); j++)
                                        {
                                            foreach (HtmlNode li in temp[j].ChildNodes)
                                            {
                                                ul.AppendChild(li);
                                            }                                        
                                        }
                                        // All price bands are taken, since the name passed is
                                        // empty.
                                        _list.AddRange(LoadSubCategoryUl(ul, string.Empty, 1, null));
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(url, "Debug:");
            }
            finally
            {
                GC.Collect();
            }
            return _list;
        }
        /// <summary>
        /// 分割价格区间
        /// </summary>
        /// <param name="price">价格标签</param>
        /// <returns></returns>
        private IEnumerable<string> MakePriceCategory(SiteCategory price)
        {
            // Turns a price band label into a numeric low/high range and returns the URLs of its
            // halved sub-ranges. Labels with "Above", and labels no pattern matches, give an empty
            // list.
            List<string> urlList = new List<string>();
            string priceName = price["name"];
            // Currency markers and spaces are removed, and "Under" becomes "0to". Example: "$25 to
            // $50" becomes "25-50", and "Under $25" becomes "0-25".
            priceName = priceName.Replace("$", string.Empty).Replace("£", string.Empty).Replace("円", string.Empty).Replace("EUR", string.Empty).Replace("Rs.", string.Empty).Replace(" ", string.Empty);
            priceName = priceName.Replace("Under", "0to");
            priceName = Area == Nation.France ? priceName.Replace("à", "-") : priceName.Replace("to", "-");
            if (priceName.Contains("Above"))
            {
                return urlList;
            }
            int high;
            int low;
            // 20 to 50
            if (Nation.France == Area && priceName.Contains("Plus"))
            {
                // A French "Plus de" band has no upper bound, so high is set to 100000000 and low
                // is taken from the number after it.
                Regex reg = new Regex(@"Plusde[0-9,]*");
                Match match = reg.Match(priceName);
                if (!match.Success)
                {
                    Trace.WriteLine(priceName, "Check");
                    return urlList;
                }
                high = 100000000;
                low = int.Parse(HtmlDoc.ScrapeValue(match.Value.Replace("Plusde", "")));
            }
            else {
                // The first number pair around a dash gives low and high. Example: "25-50" gives
                // low 25 and high 50.
                Regex reg = new Regex(@"[0-9,]*-[0-9,]*");
                Match match = reg.Match(priceName);
                if (!match.Success)
                {
                    Trace.WriteLine(priceName, "Check");
                    return urlList;
                }
                string[] values = match.Value.Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);
                high  = int.Parse(HtmlDoc.ScrapeValue(values[1]));
                low   = int.Parse(HtmlDoc.ScrapeValue(values[0]));
            }
            urlList.AddRange(MakePriceSubCategory(price["url"], high, low));
            
            return urlList;
        }
        /// <summary>
        /// 价格区间分割算法(二分法)
        /// </summary>
        /// <param name="orgin">价格区间地址</param>
        /// <param name="high">最高价格</param>
        /// <param name="low">最低价格</param>
        /// <returns></returns>
        private List<string> MakePriceSubCategory(string orgin, double high, double low)
        {
            // The range is written with four decimals, e.g.
            // "&low-price=25.0000&high-price=50.0000". For Germany, France, Italy and Spain the
            // dots become commas.
            string url = string.Format("&low-price={0:f4}&high-price={1:f4}", low, high);
            url = orgin + (Area == Nation.Germany || Area == Nation.France || Area == Nation.Italy || Area == Nation.Spain ? url.Replace(".", ",") : url);
            List<string> urlList = new List<string>();
            try
            {
                var doc = htmldoc.Get(url, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                int countPerPage = 0;
                ResultNum = GetResultNum(body, out countPerPage);
                // A range holding more results than can be paged is halved, unless it is already
                // narrower than the nation's interval, in which case it is kept as is and logged.
                if (ResultNum > countPerPage * MaxPage)
                {
                    if (high - low < _dicPriceInterval[Area])
                    {
                        Trace.WriteLine(url, string.Format("[DebugNumber:{0}-{1}={2}]", low, high, ResultNum));
                        urlList.Add(url);
                    }
                    else
                    {
                        // The upper half is taken first, then the lower half, and both share the
                        // midpoint. Example: 0-50 becomes 25-50 and 0-25, and each half is checked
                        // again the same way.
                        urlList.AddRange(MakePriceSubCategory(orgin, high, (high + low) / 2));
                        urlList.AddRange(MakePriceSubCategory(orgin, (high + low) / 2, low));
                    }
                }
                else
                {
                    // A range that fits within the page limit is returned as a single URL. A
                    // failed fetch returns no URL for the range.
                    urlList.Add(url);
                }
            }
            catch (Exception ex)
            {
            }
            return urlList;
        }
        /// <summary>
        /// Fetches a category page and reads the list items under its department headings that
        /// match categoryName, recursing through LoadSubCategoryUl until the depth guard stops it.
        /// </summary>
        private IEnumerable<SiteCategory> LoadSubCategory(string categoryName, string url, int level, int maxdepth, Action<double> report)
        {
            List<SiteCategory> _list = new List<SiteCategory>();

            // maxdepth 0 means no limit. Otherwise, for example, level 1 with maxdepth 2 loads,
            // since 2 > 2 is false, but level 2 does not. With MaxDepth 2 the tree therefore holds
            // L0 departments and L1 children.
            if (maxdepth > 0 && level + 1 > maxdepth || IsStopRequested)
                return _list;            
            // Names are normalized to how the pages write them: "&" becomes the full-width "＆" for
            // Japan, and " et " becomes " & " for France.
            switch(Area) {
                case Nation.Japan:
                    categoryName = categoryName.Replace("&", "＆");
                    break;
                case Nation.France:
                    categoryName = categoryName.Replace(" et ", " & ");
                    break;
            }
            try
            {
                var doc = htmldoc.Get(ref url, Encoding);
                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();
                // The renaming table is looked up with the normalized name and applied only after
                // the page is fetched.
                if(_ReplaceCategoryName.ContainsKey(categoryName) && _ReplaceCategoryName[categoryName].ContainsKey(Area))
                    categoryName = categoryName.Replace(categoryName, _ReplaceCategoryName[categoryName][Area]);

                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                // A. 所有分類 (div Id as "refinements")
                var refinements = from div in body.SelectNodes(".//div")
                                  where div.Id != null && div.Id.Equals("refinements")
                                  select div;
                if (refinements != null && refinements.Count() == 1)
                {
                    var department = refinements.First();
                    var _h2Array = department.SelectNodes("./h2").Where(h => h.ParentNode.Equals(department)).ToArray();
                    var _uleft = department.SelectNodes("./ul").Where(ul => ul.ParentNode.Equals(department)).ToArray();

                    // Unlike Division, every department heading is read here, and each one adds
                    // its matching items.
                    for (int i = 0; i < _h2Array.Count(); i++)
                    {
                        if (_chkIsDepartment(_h2Array[i].InnerText))
                        {
                            var temp = _uleft.Where(u =>
                                u.StreamPosition >= _h2Array[i].StreamPosition &&
                                (((i + 1 < _h2Array.Count()) &&
                                u.StreamPosition <= _h2Array[i + 1].StreamPosition) ||
                                ((i + 1 >= _h2Array.Count()) && u.StreamPosition <= department.StreamPosition + department.InnerHtml.Length)) &&
                                (!u.Attributes.Contains("style") || (u.Attributes.Contains("style") && !u.Attributes["style"].Value.Equals("display:none;")))).ToArray();
                            if (temp.Count() > 0)
                            {
                                HtmlNode ul = temp[0];
                                for (int j = 1; j < temp.Count(); j++)
                                {
                                    foreach (HtmlNode li in temp[j].ChildNodes)
                                    {
                                        ul.AppendChild(li);
                                    }
                                }
                                // Progress is divided by the number of lists merged under the
                                // heading.
                                _list.AddRange(LoadSubCategoryUl(ul, categoryName, level, delta => { if (report != null) report(delta / temp.Count()); }));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                GC.Collect();
            }
            return _list;
        }
        #endregion
        #region 工具类(其它)
        /// <summary>
        /// 按URL逐页抓取商品
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="sellerId">sellerID</param>
        /// <param name="sellerName">sellerName</param>
        /// <returns>搜索结果队列</returns>
        public List<Record> Scrap(string url, string sellerId = "", string sellerName = "")
        {
            // Reads every result page of a listing URL in parallel and builds brief records from
            // the links found on each page.
            NewRequst();

            List<Record> _Result = new List<Record>();
            try
            {
                // The sort parameter is added once, so the same listing order is requested for
                // every page.
                if (!url.Contains("&sortBy=StartDateDesc"))
                    url = url + "&sortBy=StartDateDesc";
                var htmlDoc = htmldoc.Get(url, "UTF-8");
                if (htmlDoc == null || htmlDoc.DocumentNode == null)
                    throw new Exception();
                HtmlNode body = htmlDoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                int countPerPage = 0;
                ResultNum = GetResultNum(body, out countPerPage);

                if (ResultNum == 0)
                {
                    ProgressChanged(100.0, null);
                    return _Result;
                }
                // Page count is total / per page + 1. Example: 100 results at 25 per page gives 5
                // pages. A per-page value of 0 makes the division throw, and the outer catch
                // returns no records.
                int pages = (ResultNum / countPerPage) + 1;
                // Up to four times MaxDegreeOfParallelism pages are fetched at once, capped by the
                // page count.
                Parallel.For(1, pages + 1, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(pages, MaxDegreeOfParallelism * 4) }, (page, state) =>
                {
                    string URL = string.Format("{0}&page={1}", url, page);
                    try
                    {
                        var doc = htmldoc.Get(URL, "UTF-8");
                        if (doc == null || doc.DocumentNode == null)
                            throw new Exception();
                        // Only links inside span.small whose href contains "sample_store_tag" are
                        // read as products.
                        HtmlNodeCollection htmlNodes = doc.DocumentNode.SelectNodes(".//span[@class = \"small\"]/a[contains(@href,\"sample_store_tag\")]");
                        if (htmlNodes != null && htmlNodes.Count > 0)
                        {
                            foreach (HtmlNode htmlNode in htmlNodes)
                            {
                                string _url = Site + HtmlDoc.Decode(htmlNode.Attributes["href"].Value);
                                // The ASIN comes from the product URL. An empty result skips the
                                // link.
                                string _asin = AmazonRecord.GetAsinFromUrl(new Uri(_url));
                                if (!_asin.Equals(""))
                                {
                                    using (AmazonRecord Record = new AmazonRecord(this, _asin, Area, _url))
                                    {
                                        // The brief fields are filled from the link node itself,
                                        // with no product page fetch.
                                        Record.GetBrief(htmlNode);
                                        // Pages run on parallel threads, so records are appended
                                        // under a lock on _Result.
                                        lock (_Result)
                                        {
                                            _Result.Add(Record);
                                        }
                                        ProgressChanged(ResultNum, Record);
                                    }
                                }
                            }
                        }
                        if (IsStopRequested && !state.IsStopped)
                        {
                            state.Stop();
                        }
                    }
                    catch (Exception ex)
                    {
                        Record r = new Record(this, "ErrorUrl : " + URL);
                    }
                });
            }
            catch (Exception ex)
            {
            }

            return _Result;
        }

        /// <summary>
        /// リスト取得
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> ScrapeWishList(string urlToScrape) {
            // As an iterator, this downloads nothing until enumeration begins. The page is always
            // decoded as SHIFT-JIS, whatever the Area.
            string html;
            htmldoc.DownloadHtml(urlToScrape, "SHIFT-JIS", out html, "");
            MatchCollection matches = Regex.Matches(html, WishListRegex);
            foreach (var match in matches)
            {
                Match m = (Match)match;
                // One value is yielded per match in page order, so a product linked twice appears
                // twice.
                yield return m.Groups[1].Value;
            }
        }

        #endregion
        #endregion
        #endregion
    }
}
