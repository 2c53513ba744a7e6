/*
 * Crawls a shoe store site's category pages and result pages. LoadCategory fetches the
 * top-searches page and follows each single-character brand-index link in parallel. Each letter
 * becomes a level-0 category whose children are the brand links on that letter's page, and the
 * sorted list is added to _Category. The string indexer looks a brand up in _Category[0] and
 * fetches its page to attach level-2 subcategories. Do and DoAsync turn the item links of one
 * category URL into ZapposRecord objects, reporting progress against the count GetResultNum
 * parses. The pages overload of Do collects pagination URLs. The fetch-and-parse methods catch
 * their exceptions and return what they had gathered.
 */
using Velnefen.Net;
using Velnefen.Search.HtmlParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Velnefen.Search.Zappos
{
    [XmlRoot(Namespace = "http://www.zappos.com")]
    public class Zappos : Search
    {
        /// <summary>
        /// Public and static because ZapposRecord prefixes its item links with it.
        /// </summary>
        public static string _Site = @"http://www.zappos.com";

        #region Category

        /// <summary>
        /// LoadCategory's entry page; its header carries the brand letter index.
        /// </summary>
        private static string _TopSearch = _Site + @"/c/top-searches";

        // 目錄/品牌字母索引
        private HtmlNodeCollection _GetBrandList(HtmlNode body)
        {
            HtmlNode header = HtmlDoc.GetInner(body, "div", "id", "header");
            header = HtmlDoc.GetInner(header, "div", "id", "azBrandIndex");
            return header.SelectNodes(@".//a");
        }
        // 目錄/品牌頁
        private HtmlNodeCollection _GetBrandLetter(HtmlNode body)
        {
            HtmlNode wrap = HtmlDoc.GetInner(body, "div", "id", "wrap");
            HtmlNode content = HtmlDoc.GetInner(wrap, "div", "id", "content");
            HtmlNode brandLetter = HtmlDoc.GetInner(content, "div", "id", "brandLetter");
            return brandLetter.SelectNodes(@".//li");
        }

        // ※2 目錄/品牌類別頁
        // Level 1
        private HtmlNodeCollection _GetBrandCategoryNodes(HtmlNode body)
        {
            HtmlNode wrap = HtmlDoc.GetInner(body, "div", "id", "wrap");
            HtmlNode content = HtmlDoc.GetInner(wrap, "div", "id", "content");
            HtmlNode brandCategories = HtmlDoc.GetInner(content, "div", "id", "brandCategories");
            HtmlNode stripeInner = HtmlDoc.GetInner(brandCategories, "div", "class", "stripeInner innerShadow");
            return stripeInner.SelectNodes(@".//ul");
        }
        // Level 2 ※2
        private SiteCategory _GetBrandCategory(string uri)
        {
            SiteCategory root = new SiteCategory(_CategoryNodeDoc, "L0");
            HtmlDocument doc = htmldoc.Get(uri);
            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode body = doc.DocumentNode.SelectSingleNode(@"//html[1]//body[1]");
                HtmlNodeCollection _lv1_node = _GetBrandLetter(body);

                foreach (HtmlNode a in _lv1_node)
                {
                    HtmlNode _lv2_node = a.SelectSingleNode(@".//a");
                    if (_lv2_node != null && _lv2_node.Attributes.Contains("href") && _lv2_node.InnerText.Length > 0)
                    {
                        SiteCategory node = new SiteCategory(_CategoryNodeDoc, "L1");
                        node["name"] = _lv2_node.InnerText;
                        node["url"] = _lv2_node.Attributes["href"].Value.Trim().StartsWith("http://") ? 
                                            _lv2_node.Attributes["href"].Value.Trim() : _Site + _lv2_node.Attributes["href"].Value.Trim();
                        root.AppendChild(node);
                    }
                }
            }
            catch (Exception)
            {
            }
            return root;
        }
        // Level 2 ※3
        private List<SiteCategory> _GetCategory(string uri)
        {
            List<SiteCategory> category = new List<SiteCategory>();

            HtmlDocument doc = htmldoc.Get(uri);
            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode body = doc.DocumentNode.SelectSingleNode(@"//html[1]//body[1]");

                // ※1 搜寻类别层架-大类
                HtmlNodeCollection _lv1_node = _GetBrandCategoryNodes(body);

                foreach (HtmlNode parent in _lv1_node)
                {
                    // e.g. <ul class="levelOne">
                    if (parent.Attributes.Contains("class") && parent.Attributes["class"].Value.Equals("levelOne"))
                    {
                        // Subcategory URLs.
                        HtmlNodeCollection ulnodes = parent.SelectNodes(@".//ul");
                        // Nested lists are removed first so the link query below sees only the
                        // list's own links and not deeper levels. Remove detaches them from the
                        // loaded document itself.
                        if (ulnodes != null)
                        {
                            foreach (HtmlNode node in ulnodes)
                            {
                                node.Remove();
                            }
                        }

                        HtmlNodeCollection anodes = parent.SelectNodes(@".//a");
                        if (anodes != null)
                        {
                            foreach (HtmlNode node in anodes)
                            {
                                if (node.Attributes.Contains("href") && node.InnerText.Length > 0)
                                {
                                    SiteCategory root = new SiteCategory(_CategoryNodeDoc, "L2");
                                    root["name"] = node.InnerText;
                                    // Unlike _GetBrandCategory, _Site is always prefixed here,
                                    // even to an absolute href.
                                    root["url"] = _Site + node.Attributes["href"].Value.Trim();
                                    // Only the link at index 0 of the list is "Main". If that
                                    // first link lacks an href or text, no entry from this list is
                                    // marked Main.
                                    root["type"] = anodes.IndexOf(node) == 0 ? "Main" : "Sub";
                                    category.Add(root);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return category;
        }
        #endregion


        #region Search

        /// <summary>
        /// Reads the result count and the items from the same page. Only the first div with id
        /// searchResults is read. The return value is the site's count, not the number of records
        /// added.
        /// </summary>
        private int _GetProductListFromCategory(string cat, ref List<Record> list)
        {
            HtmlDocument doc = htmldoc.Get(cat);
            int count = 0;

            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode body = doc.DocumentNode.SelectSingleNode(@"//html[1]//body[1]");

                count = GetResultNum(body);
                if (count == 0)
                {
                    // Reports completion before the early return, because the final report further
                    // down is skipped on this path.
                    ProgressChanged(100.0, null);
                    return count;
                }

                int progress = 0;
                HtmlNodeCollection divs = body.SelectNodes(@".//div");
                foreach (HtmlNode div in divs)
                {
                    if (div.Id != null && div.Id.Equals(@"searchResults"))
                    {
                        HtmlNodeCollection alist = div.SelectNodes(@".//a");
                        foreach (HtmlNode a in alist)
                        {
                            ZapposRecord record = new ZapposRecord();
                            if (record.GetBrief(a))
                            {
                                list.Add(record);
                                // Progress is the share of records added against the site's count;
                                // with a count of 40, the tenth record reports 25.0.
                                ProgressChanged((100.0 * (++progress)) / count, record);
                            }
                        }
                        break;
                    }
                }
            }
            catch
            {
            }
            // Reached after both a full walk and a caught failure, so listeners always receive a
            // final 100.
            ProgressChanged(100.0, null);
            return count;
        }

        /// <summary>
        /// Collects one URL for each numbered entry in the first pagination div. A plain text
        /// number, the current page, adds uri itself; a numbered link adds _Site plus its href. A
        /// zero count returns before anything is added, so pages is left unchanged in that case.
        /// </summary>
        private int _GetPageList(string uri, ref List<string> pages)
        {
            HtmlDocument doc = htmldoc.Get(uri);
            int count = 0;

            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode body = doc.DocumentNode.SelectSingleNode(@"//html[1]//body[1]");

                count = GetResultNum(body);
                if (count == 0)
                {
                    ProgressChanged(100.0, null);
                    return count;
                }

                HtmlNodeCollection divs = body.SelectNodes(@".//div");
                foreach (HtmlNode div in divs)
                {
                    if (div.Attributes.Contains("class") && div.Attributes["class"].Value.Equals("pagination"))
                    {
                        int num = 0;
                        foreach (HtmlNode node in div.ChildNodes)
                        {
                            if (Int32.TryParse(node.InnerText.Trim(), out num))
                            {
                                switch (node.NodeType)
                                {
                                    case HtmlNodeType.Text:
                                        pages.Add(uri);
                                        break;
                                    case HtmlNodeType.Element:
                                        if (node.Attributes.Contains("href"))
                                        {
                                            pages.Add(_Site + node.Attributes["href"].Value);
                                        }
                                        break;
                                }
                            }
                        }
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Outside the zero-count case, this guarantees at least one page: a failed fetch or a
            // page with no pagination yields uri alone.
            if (pages.Count == 0)
            {
                pages.Add(uri);
            }
            return count;
        }
        #endregion


        public Zappos()
        {
            // Caps the number of letter pages LoadCategory fetches in parallel.
            MaxDegreeOfParallelism = 16;
            Xml = @"Zappos.xml";
        }

        /// <summary>
        /// Copies another search's main and sub categories into _Category as its first two entries,
        /// so the indexer looks brands up among the mains.
        /// </summary>
        public Zappos(ISearch search) : this()
        {
            List<SiteCategory> mains = new List<SiteCategory>();
            foreach (SiteCategory cat in search.MainCategories)
            {
                mains.Add(cat);
            }
            _Category.Add(mains.ToArray());

            List<SiteCategory> subs = new List<SiteCategory>();
            foreach (SiteCategory cat in search.SubCategories)
            {
                subs.Add(cat);
            }
            _Category.Add(subs.ToArray());
        }

        /// <summary>
        /// Each read fetches the brand's page again and appends its level-2 entries to the node
        /// found. An unknown brand gives null. With no entries in _Category, indexing [0] throws.
        /// </summary>
        public SiteCategory this[string brand]
        {
            get 
            {
                List<SiteCategory> brands = _Category[0].ToList();
                SiteCategory root = SiteCategory.Get(brands, brand);
                if (root != null)
                {
                    List<SiteCategory> subs = _GetCategory(root["url"]);
                    foreach (SiteCategory sub in subs)
                    {
                        root.AppendChild(sub);
                    }
                    return root;
                }
                return null;
            }
        }

        /// <summary>
        /// Always returns true, even when the top page fails; in that case an empty array is still
        /// added to _Category. The XML export runs only when the setting's value is exactly "True".
        /// </summary>
        public override bool LoadCategory()
        {
            HtmlDocument doc = htmldoc.Get(_TopSearch);
            List<SiteCategory> _1stCategory = new List<SiteCategory>();

            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode body = doc.DocumentNode.SelectSingleNode(@"//html[1]//body[1]");

                HtmlNodeCollection _brand = _GetBrandList(body);
                Parallel.ForEach(_brand, new ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelism }, (node, loopState) =>
                {
                    if (node.InnerText.Length == 1)
                    {
                        string name = node.InnerText;
                        if (node.Attributes.Contains("href"))
                        {
                            string url = node.Attributes["href"].Value.Trim().StartsWith("http://") ?
                                                node.Attributes["href"].Value.Trim() : _Site + node.Attributes["href"].Value.Trim();
                            SiteCategory root = _GetBrandCategory(url);
                            root["name"] = name;
                            root["url"] = url;
                            // The lock is needed because letter pages finish on several threads at
                            // once and the list itself is not synchronized.
                            lock (_1stCategory)
                            {
                                _1stCategory.Add(root);
                            }
                        }
                        // Integer division; for example, 13 roots added out of 52 index links
                        // reports 25.
                        ProgressChanged(100 * _1stCategory.Count / _brand.Count);
                    }
                });
            }
            catch
            {
            }

            // Sort by Category[Index]["name"].
            _1stCategory.Sort(new Comparison<SiteCategory>(CompareByCategoryName));
            _Category.Add(_1stCategory.ToArray());

            // Export category xml file.
            if (_setting[@"zappos.com", @"Xml"].Equals("True"))
            {
                CategoryExportXml(Xml);
            }
            return true;
        }

        /// <summary>
        /// Accepts a body node, or a URL string that is fetched first. An object of any other type
        /// makes the cast throw, and that case, a missing search header or an unparsable number all
        /// give 0.
        /// </summary>
        public override int GetResultNum(object obj)
        {
            int result = 0;
            try
            {
                HtmlNode body = (obj is HtmlNode) ? (HtmlNode)obj : htmldoc.Get((string)obj).DocumentNode.SelectSingleNode(@"//html[1]//body[1]");
                HtmlNodeCollection divs = body.SelectNodes(@".//div");
                foreach (HtmlNode div in divs)
                {
                    if (div.Id != null && div.Id.Equals("searchHeader"))
                    {
                        string s = div.InnerText.Replace("\"", "");
                        // The number sits between "we found" and "items"; e.g. "we found 1,234
                        // items" gives 1234 once the commas are stripped.
                        string[] e = s.Split(new string[] { "we found", "items" }, StringSplitOptions.None);
                        result = Int32.Parse(e[1].Replace(",", ""));
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Reads only cond.Category, which is used as the page URL; other fields are not read here.
        /// </summary>
        public override List<Record> Do(Condition cond)
        {
            List<Record> list = new List<Record>();
            _GetProductListFromCategory(cond.Category, ref list);
            return list;
        }

        public override int Do(Condition cond, ref List<string> pages)
        {
            return _GetPageList(cond.Category, ref pages);
        }

        /// <summary>
        /// Filled by the background task of DoAsync; each call starts a new list, so a task still
        /// running from an earlier call fills its own list.
        /// </summary>
        public List<Record> temp = new List<Record>();
        public override bool DoAsync(Condition cond)
        {
            // Assigns the same new list to both the local and temp, so the background task fills
            // the list callers can read through temp. The method returns true as soon as the task
            // is queued.
            List<Record> list = temp = new List<Record>();

            Task.Factory.StartNew(() =>
                {
                    _GetProductListFromCategory(cond.Category, ref list);
                    return;
                });
            return true;
        }
    }


    class ZapposRecord : Record
    {
        /// <summary>
        /// Fills the link, brand, name and price from a result anchor's direct child spans. It
        /// succeeds only when Name, Price and Brand are all non-empty.
        /// </summary>
        public override bool GetBrief(HtmlNode node)
        {
            bool result = false;
            try
            {
                if (node.Attributes.Contains("href"))
                {
                    _link = Zappos._Site + node.Attributes["href"].Value.Trim();

                    // _brand, _name, (_price)
                    HtmlNodeCollection spans = node.SelectNodes(@"./span");
                    if (spans == null)
                    {
                        return false;
                    }

                    foreach (HtmlNode span in spans)
                    {
                        if (!span.Attributes.Contains("class"))
                        {
                            // Stops at the first span without a class, so any spans after it are
                            // not read.
                            break;
                        }
                        if (span.Attributes["class"].Value.Equals("brandName"))            _brand = span.InnerText.Trim();
                        else if (span.Attributes["class"].Value.Equals("productName"))     _name = span.InnerText.Trim();
                        else if (span.Attributes["class"].Value.Equals("productPrice"))    _price = span.InnerText.Trim();
                        else if (span.InnerText.Trim().Equals("SALE!") && _price != null)
                        {
                            string[] re = _price.Split(new string[] { @" " }, StringSplitOptions.None);
                            _price = re[0];
                        }
                    }
                    if (Name.Length != 0 && Price.Length != 0 && Brand.Length != 0)
                    {
                        result = true;
                    }
                }
            }
            catch (Exception)
            {
            }
            if (!result)
            {
                return false;
            }

            return result;
        }
    }
}
