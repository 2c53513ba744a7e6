/*
 * Scrapes a shop site's category menu and product listings into records, then looks each product
 * up in YesAsia search engines for Japanese and English to add more fields. Ccr reads the category
 * tree from the home page, and `_GetProductListUrl` posts once to the listing endpoint to learn
 * the page count. `_GetProductListUrlSub` then fetches every page in parallel and turns each
 * product cell into a CcrRecord. Each CcrRecord reads its listing cell (`GetBrief`), then its
 * detail and track pages and runs the YesAsia lookups (`RefreshDetails`). `GetExtendedInfo` later
 * merges the first YesAsia hit per language into the record's fields. The page count is held in an
 * instance field, so `_GetProductListUrl` must set it before the page loop reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Velnefen.Net;
using Velnefen.Search.HtmlParser;
using System.Xml;
using System.Diagnostics;
using System.Threading.Tasks;
using YesAsiaSearch = Velnefen.Search.YesAsia;

namespace Velnefen.Search.Ccr
{
    /// <summary>
    /// Search engine for one shop site: builds its category tree and scrapes product records for a
    /// category URL, synchronously (`Do`), in the background (`DoAsync`) or recursively over a
    /// category tree (`Scrap`).
    /// </summary>
    public class Ccr : Search
    {
        /// <summary>
        /// Last page number parsed from the pager on page 1. It sets both the number of page
        /// requests and the parallelism cap in `_GetProductListUrlSub`, and it is shared by every
        /// search run on this instance.
        /// </summary>
        private int _SearchResultPageNum;

        /// <summary>
        /// Builds the POST body for the listing endpoint. Only the page number and the category id
        /// vary, and both are inserted as given, with no escaping; the other fields are fixed
        /// literals.
        /// </summary>
        private string _getPostArticle(string page, string id)
        {
            return string.Format("extra=999&page={0}&sub=0&o=publish&spec=&d=desc&st=pw&id={1}", page, id);
        }

        /// <summary>
        /// Listing endpoint path. It is appended to Site for both the page-count request and each
        /// per-page request.
        /// </summary>
        private string _Query = "/V3/Block/Article/ListGoods.php";

        /// <summary>
        /// Result list for `DoAsync`. It is cleared at the start of each call, and the background
        /// task then replaces it by reference with the scraped list.
        /// </summary>
        private List<Record> temp = new List<Record>();

        /// <summary>
        /// Guards `Add` on a page's local list, because the inner `ForEach` runs two product cells
        /// at once against the same list.
        /// </summary>
        private object lock4RecordAdd = new object();

        #region constructor

        /// <summary>
        /// Sets the site root, the XML export file name and the output column order. The columns
        /// mix labels from the shop's detail page, labels the record sets itself, and YesAsia field
        /// names in Japanese and English.
        /// </summary>
        public Ccr() : base()
        {
            Site = "http://www.ccr.com.tw";
            Xml = "Ccr.xml";
            htmldoc = new HtmlDoc(false);
            _header = new System.Collections.Generic.List<string>(new string[] { "タイトル", "アーティスト", "產品條碼", "產品條碼(改修)", "產品編號", "發行公司", "發行日期", "產品製造地", "發行類型", "內裝片數", "価格", "在庫有無", "專輯簡介", "專輯曲目", "画像URL", "URL", "URL(YesAsia)", "YesAsia.com 内容紹介", "Our Price", "タイトル(YesAsia)", "アーティスト名", "アーティスト名(カタカナ)", "監督", "プロデューサー", "発売日", "言語", "字幕", "制作国", "ディスク・フォーマット", "映像方式", "備考", "音声情報", "ディスクの種類", "リージョンコード", "再生時間", "発行元", "パッケージの重量", "発送単位", "YesAsia 商品番号", "商品情報 / 収録曲", "Product Title", "Artist Name(s)", "Director", "Action Director", "Producer", "Release Date", "Language", "Subtitles", "Country of Origin", "Disc Format(s)", "Other Information", "YesAsia Editorial Description", "Picture Format", "Sound Information", "Region Code", "Duration", "Publisher", "Package Weight", "Shipment Unit", "YesAsia Catalog No.", "Product Information / Track List" });
        }

        /// <summary>
        /// Builds an engine that reuses another engine's main categories as its top-level category
        /// array instead of loading them from the site.
        /// </summary>
        public Ccr(Search search) : this()
        {
            var mainCategory = new List<SiteCategory>();
            foreach (var item in search.MainCategories)
            {
                mainCategory.Add(item);
            }
            _Category.Add(mainCategory.ToArray());
        }

        #endregion

        #region public method

        /// <summary>
        /// Fetches the home page and pairs the i-th main-menu item with the i-th submenu div to
        /// build two category levels. It returns false when the document is missing, the menu cells
        /// are not unique, the counts differ or any step throws. Categories are stored only after
        /// the whole tree is built.
        /// </summary>
        public override bool LoadCategory()
        {
            // load document
            HtmlDocument document = htmldoc.Get(Site, "UTF-8");

            List<SiteCategory> mainCategory = new List<SiteCategory>();
            try
            {
                // Throwing here sends control to the catch below, so a failed fetch returns false.
                if (document == null || document.DocumentNode == null)
                {
                    throw new Exception();
                }

                // get html/body
                HtmlNode element = document.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                var _nodeMainTable = (from td in element.SelectNodes(".//td")
                                   where (td.Id != null && td.Id.Equals("mainmenu_list"))
                                   select td);

                var _nodeSubTable = (from td in element.SelectNodes(".//td")
                                   where (td.Id != null && td.Id.Equals("submenu_list"))
                                   select td);

                // Exactly one main-menu cell and one submenu cell are required; otherwise the
                // pairing by index has no anchor.
                if (_nodeMainTable.Count() != 1 || _nodeSubTable.Count() != 1)
                {
                    return false;
                }
                var _nodeMainMeun = _nodeMainTable.First().SelectNodes("./ul//li").ToArray();
                var _nodeSubMeun = _nodeSubTable.First().SelectNodes("./div").ToArray();

                // Main items and submenu divs are matched by position, so a count mismatch means
                // the pairing cannot be trusted.
                if (_nodeMainMeun.Count() != _nodeSubMeun.Count())
                {
                    return false;
                }
                for (var i = 0; i < _nodeMainMeun.Count(); i++)
                {
                    var _nodeMain = _nodeMainMeun[i].SelectSingleNode("./a[1]");
                    var mainCat = new SiteCategory(_CategoryNodeDoc, "L0");
                    mainCat["name"] = HtmlDoc.Decode(_nodeMain.InnerText);
                    // The href is appended to Site, so it is expected to be a site-relative path.
                    mainCat["url"] = Site + HtmlDoc.Decode(_nodeMain.Attributes["href"].Value);
                    mainCat["category"] = mainCat["name"];
                    foreach (var _nodeSub in _nodeSubMeun[i].SelectNodes("./a"))
                    {
                        var subCat = new SiteCategory(_CategoryNodeDoc, "L1");
                        subCat["name"] = HtmlDoc.Decode(_nodeSub.InnerText);
                        subCat["url"] = Site + HtmlDoc.Decode(_nodeSub.Attributes["href"].Value);
                        // The full name joins both levels with a hyphen; main "X" with sub "Y"
                        // gives "X-Y".
                        subCat["category"] = string.Format("{0}-{1}", mainCat["name"], subCat["name"]);
                        mainCat.AppendChild(subCat);
                    }
                    mainCategory.Add(mainCat);
                    // Reports percent done over main items; for example, the 3rd of 12 gives 25.
                    ProgressChanged((double)100 * mainCategory.Count / _nodeMainMeun.Count());
                }
            }
            catch (Exception)
            {
                return false;
            }
            // Sorting and storing happen only on the success path, after every main item has its
            // children.
            mainCategory.Sort(CompareByCategoryName);
            _Category.Add(mainCategory.ToArray());
            // XML export runs only when the setting is exactly the string "True".
            if (_setting["ccr.com.tw", "Xml"].Equals("True"))
            {
                CategoryExportXml(Xml);
            }
            return true;
        }

        /// <summary>
        /// Fetches pages 0 to `_SearchResultPageNum - 1` with up to 8 pages in flight. Each page
        /// fills a thread-local list, which `localFinally` merges into `_out` under `myLock`.
        /// Within a page, product cells run two at a time, and each cell costs a detail fetch plus
        /// YesAsia lookups. A failing page is swallowed and keeps only the records added before the
        /// failure. Output order does not follow page order.
        /// </summary>
        private List<Record> _GetProductListUrlSub(string cat, string id)
        {
            List<Record> _out = new List<Record>();
            object myLock = new object();

            Parallel.For(0, _SearchResultPageNum,
                new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(8, _SearchResultPageNum) },
                () => new List<Record> (),
                (page, loopState, t) =>
            {
                try
                {
                    String url = Site + _Query;
                    var document = htmldoc.GetByPost(url, cat, _getPostArticle(page.ToString(), id), "UTF-8", true);
                    if (document == null || document.DocumentNode == null)
                    {
                        throw new Exception();
                    }

                    HtmlNode element = document.DocumentNode;
                    // Selects one td per product: the cells that directly contain a div with class
                    // "g_article".
                    HtmlNode[] td_s = element.SelectNodes(".//td[./div/@class = \"g_article\"]").ToArray();

                    Parallel.ForEach(td_s, new ParallelOptions() { MaxDegreeOfParallelism = 2 }, (td) =>
                    {
                        var tempRecord = new CcrRecord(this);
                        // Only cells whose brief parses are kept. The result of `RefreshDetails`
                        // is ignored, so a record whose detail load failed is still added.
                        if (tempRecord.GetBrief(td))
                        {
                            tempRecord.RefreshDetails();
                            lock (lock4RecordAdd)
                            {
                                t.Add(tempRecord);
                            }

                            // Reports each finished record together with a figure of page count
                            // times 20.
                            ProgressChanged(_SearchResultPageNum * 20, tempRecord);
                        }
                        GC.Collect();
                    });
                }
                catch (Exception)
                {
                }

                // Returning the local list hands it to the merge delegate below.
                return t;
            }, (r) =>
            {
                // Empty page lists are skipped, so failed pages add nothing.
                if (r.Count > 0)
                {
                    lock (myLock)
                    {
                        _out.AddRange(r);
                    }
                    GC.Collect();
                }
            });

            return _out;
        }

        /// <summary>
        /// Takes the category id from the first "i=" digit run in the URL ("...?i=123" gives
        /// "123"). It posts for page 1 and reads the last-page number from the pager, then runs the
        /// page loop. It returns the record count, or 0 if any step fails, and in that case the
        /// caller's list is left as it was. Progress 100 is reported in every case except when no
        /// id is found.
        /// </summary>
        private int _GetProductListUrl(string cat, ref List<Record> list)
        {
            int _out = 0;
            var regrex = new Regex("i=[0-9]*");
            var m = regrex.Match(cat);
            if (!m.Success)
            {
                return _out;
            }
            var id = m.Value.Replace("i=", "");
            try
            {
                String url = Site + _Query;
                HtmlDocument document = htmldoc.GetByPost(url, cat, _getPostArticle(1.ToString(), id), "UTF-8", true);
                if (document == null || document.DocumentNode == null)
                {
                    throw new Exception();
                }

                HtmlNode element = document.DocumentNode;
                HtmlNode[] pageTag = (from span in element.SelectNodes(".//span")
                                      where (span.Attributes.Contains("class") && span.Attributes["class"].Value.Equals("page_icon next_last"))
                                      select span).ToArray();
                // The pager must have exactly two spans with class exactly "page_icon next_last";
                // the first one's onClick carries the page number.
                if (pageTag.Count() != 2)
                {
                    return _out;
                }

                // Takes the first single-quoted digit run, so "go('15')" gives 15. Quotes with no
                // digits give an empty string, `int.Parse` throws, and the catch returns 0.
                regrex = new Regex(@"\'[0-9]*\'");
                m = regrex.Match(pageTag[0].Attributes["onClick"].Value);
                if (!m.Success)
                {
                    return _out;
                }

                _SearchResultPageNum = int.Parse(m.Value.Trim(new char[] { '\'' }));

                // Replaces the caller's list reference with the new list.
                list = _GetProductListUrlSub(cat, id);
                _out = list.Count();
            }
            catch (Exception)
            {
            }
            base.ProgressChanged(100d, null);
            return _out;
        }

        /// <summary>
        /// Returns false if a search is running; otherwise it clears `temp`, starts a task and
        /// returns true at once. The task marks Busy, scrapes into `temp` by reference and marks
        /// Idle. Results reach callers only through `ProgressChanged` and `temp`.
        /// </summary>
        public override bool DoAsync(Condition cond)
        {
            if (Status.Value != SearchStats.Idle)
            {
                return false;
            }
            temp.Clear();

            Task.Factory.StartNew(() =>
            {
                Status.Value = SearchStats.Busy;
                _GetProductListUrl(cond.Category, ref temp);
                Status.Value = SearchStats.Idle;
            });

            return true;
        }

        /// <summary>
        /// Synchronous form: it scrapes the category URL into a new list and returns it, empty if
        /// any step failed.
        /// </summary>
        public override List<Record> Do(Condition cond)
        {
            var result = new List<Record>();
            _GetProductListUrl(cond.Category, ref result);

            return result;
        }

        /// <summary>
        /// Depth-first: it scrapes every subcategory first, then the category's own URL. A parent's
        /// products and its children's products are both collected, and duplicates are not removed.
        /// </summary>
        public override System.Collections.Generic.List<Record> Scrap(SiteCategory category)
        {
            var _out = new System.Collections.Generic.List<Record>();
            if (category.SubCategory.Count > 0)
            {
                foreach (SiteCategory subCategory in category.SubCategory)
                {
                    Trace.WriteLine(subCategory["url"], subCategory["name"]);
                    _out.AddRange(Scrap(subCategory));
                }
            }

            _out.AddRange(
            Do(new Condition()
            {
                Category = category["url"],
            }));

            return _out;
        }

        #endregion
    }
}

namespace Velnefen.Search.Ccr
{
    /// <summary>
    /// One scraped product. It holds fields from the listing cell and the detail pages, plus the
    /// YesAsia hits for Japanese and English used to extend those fields.
    /// </summary>
    class CcrRecord : Record
    {
        /// <summary>
        /// One YesAsia engine per language, created for each record instance.
        /// </summary>
        protected IDictionary<string, YesAsiaSearch.YesAsia> _yesasiaSearch = new Dictionary<string, YesAsiaSearch.YesAsia>()
        {
            {"ja", new YesAsiaSearch.YesAsia("ja")},
            {"en", new YesAsiaSearch.YesAsia("en")},
        };
        /// <summary>
        /// YesAsia hits per language. `RefreshDetails` clears and refills them, and
        /// `GetExtendedInfo` uses only the first hit of each.
        /// </summary>
        protected IDictionary<string, List<Record>> _yesasiaRecord = new Dictionary<string, List<Record>>()
        {
            {"ja", new List<Record>()},
            {"en", new List<Record>()},
        };

        /// <summary>
        /// Artist read from the listing cell; later written to the "アーティスト" field.
        /// </summary>
        string _artist = string.Empty;
        /// <summary>
        /// Track-list endpoint; `_GetAlbumn` appends "id=" and the product id.
        /// </summary>
        private string _Query = "/V3/Block/Article/Track.php?";

        public CcrRecord(ISearch engine) : base(engine) { }

        /// <summary>
        /// Reads the title link, the product id (".../goods/4567" gives "4567"), the price without
        /// its "NT$:" prefix, and the artist from one listing cell. It returns false itself only
        /// when the link has no goods id. Any other failure is swallowed, and the base result is
        /// returned.
        /// </summary>
        public override bool GetBrief(HtmlNode node)
        {
            try
            {
                var n = node.SelectSingleNode("./div[@class = \"g_article\"]/a");
                _name = HtmlDoc.Decode(n.InnerText);
                _link = Engine.Site + HtmlDoc.Decode(n.Attributes["href"].Value);

                var regrex = new Regex("goods/[0-9]*");
                var m = regrex.Match(_link);
                if(!m.Success)
                {
                    return false;
                }
                ID[Code.OTHER] = m.Value.Replace("goods/", string.Empty);

                var price = node.SelectSingleNode("./div[@class = \"g_price\"]/b");
                _price = HtmlDoc.Decode(price.InnerText.Replace("NT$:", "").Trim());

                var artist = node.SelectSingleNode("./div[@class = \"g_artist\"]/a");
                _artist = HtmlDoc.Decode(artist.InnerText.Trim());
            }
            catch (Exception)
            {
            }
            return base.GetBrief(node);
        }

        /// <summary>
        /// Fetches the track page and appends each table-row text plus "&lt;br&gt;" to
        /// `_reserveInfo[0]`. Rows come only from blocks whose preceding sibling reads "專輯曲目" and
        /// from child divs whose id starts with "goodssongs". It appends without resetting, and
        /// errors are swallowed.
        /// </summary>
        private void _GetAlbumn(string id)
        {
            var link = Engine.Site + _Query + "id=" + id;
            try
            {
                var document = htmldoc.Get(link, "UTF-8");
                HtmlNode element = document.DocumentNode;
                if (element.SelectNodes(".//div[@id = \"goodssongs_tablebox\"]") != null)
                {
                    foreach (var _node in element.SelectNodes(".//div[@id = \"goodssongs_tablebox\"]"))
                    {
                        if (_node.PreviousSibling.InnerText.Equals("專輯曲目"))
                        {
                            foreach (var tr in _node.SelectNodes("./div").Where(i => i.Id.StartsWith("goodssongs")))
                            {
                                foreach (var td in tr.SelectNodes(".//tr"))
                                {
                                    _reserveInfo[0] += HtmlDoc.Decode(td.InnerText) + "<br>";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads the detail page, fills table fields, stock and image, and takes the description
        /// from the block labelled "專輯簡介". It fetches the track list only when the page has a
        /// "goodssongs" div, then copies all values into `_info`. Finally it runs the YesAsia
        /// lookups for each language. It returns true only if every step completes without
        /// throwing.
        /// </summary>
        public override bool RefreshDetails()
        {
            bool _out = false;

            try
            {
                HtmlDocument document = htmldoc.Get(_link, "UTF-8");
                if (document == null || document.DocumentNode == null)
                {
                    throw new Exception();
                }

                HtmlNode body = document.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                _GetInfo(body);

                if (body.SelectNodes(".//div[@class = \"goodsabout_detail\"]") != null)
                {
                    foreach (var _node in body.SelectNodes(".//div[@class = \"goodsabout_detail\"]"))
                    {
                        if (_node.PreviousSibling != null && _node.PreviousSibling.InnerText.Equals("專輯簡介"))
                        {
                            // If several blocks carry the label, the last one wins.
                            _description = HtmlDoc.Decode(_node.InnerText).Replace("\n","<BR>");
                        }
                    }
                }

                if (body.SelectNodes(".//div[@id = \"goodssongs\"]") != null)
                {
                    _GetAlbumn(_id[Code.OTHER]);
                }

                _info["タイトル"] = _name;
                _info["アーティスト"] = _artist;
                _info["価格"] = _price;
                _info["在庫有無"] = _stock;
                _info["專輯簡介"] = _description;
                _info["專輯曲目"] = _reserveInfo[0];
                // Only the first collected image is exported.
                if (_imageUri.Count > 0)
                {
                    _info["画像URL"] = _imageUri[0];
                }
                _info["URL"] = _link;

                foreach (KeyValuePair<string, YesAsiaSearch.YesAsia> e in _yesasiaSearch)
                {
                    _yesasiaRecord[e.Key].Clear();
                    var recordCollection = new List<Record>();
                    // YesAsia JANコード検索
                    if (_info.ContainsKey("產品條碼") && _info["產品條碼"].Length != 0)
                    {
                        var tempCode = _info["產品條碼"];
                        var formatedCode = _GetFormatedCode(tempCode);
                        // When formatting leaves the barcode unchanged, it searches once.
                        // Otherwise it searches the raw code first and tries the formatted code
                        // only if the raw one found nothing.
                        if (tempCode.Equals(formatedCode))
                        {
                            recordCollection = e.Value.Do(new Condition()
                            {
                                Keys = new List<string>(new string[] { tempCode }),
                                Status = CondStatus.CondKeys,
                            });
                        }
                        else
                        {
                            recordCollection = e.Value.Do(new Condition()
                            {
                                Keys = new List<string>(new string[] { tempCode }),
                                Status = CondStatus.CondKeys,
                            });
                            if (recordCollection.Count == 0)
                            {
                                recordCollection = e.Value.Do(new Condition()
                                {
                                    Keys = new List<string>(new string[] { formatedCode }),
                                    Status = CondStatus.CondKeys,
                                });
                            }
                        }
                        // Both forms are stored; "0123" is kept as the barcode and "123" as the
                        // formatted code.
                        _info["產品條碼"] = tempCode;
                        _info["產品條碼(改修)"] = formatedCode;
                        _yesasiaRecord[e.Key].AddRange(recordCollection);
                    }

                    // YesAsia 商品番号検索
                    if (recordCollection.Count == 0 && _info.ContainsKey("產品編號") && _info["產品編號"].Length != 0 && !_info["產品編號"].Equals(_info["產品條碼"]))
                    {
                        var tempCode = _info["產品編號"];
                        recordCollection = e.Value.Do(new Condition()
                        {
                            Keys = new List<string>(new string[] { tempCode }),
                            Status = CondStatus.CondKeys,
                        });
                        _yesasiaRecord[e.Key].AddRange(recordCollection);
                    }
                }

                _out = true;
            }
            catch (Exception)
            {
            }

            return _out;
        }

        /// <summary>
        /// Removes one leading character. "04712" gives "4712"; "A123" gives "123", because the
        /// anchored match covers the whole code, so `i` is 0 and the substring drops only the "A".
        /// "00123" gives "0123", and any other code, including an empty one, comes back unchanged.
        /// </summary>
        private string _GetFormatedCode(string code)
        {
            Regex regrex = new Regex("^0.*");
            Match m = regrex.Match(code);
            if (m.Success)
            {
                code = code.Substring(1, code.Length - 1);
            }
            else
            {
                regrex = new Regex("^A[0-9].*");
                m = regrex.Match(code);
                if (m.Success)
                {
                    var i = code.IndexOf(m.Value);
                    code = code.Substring(i + 1, m.Value.Length - 1);
                }
            }
            return code;
        }

        /// <summary>
        /// Reads the "goodsdata" table. Each th label has its full-width colon removed ("發行日期："
        /// becomes "發行日期"), and a value is stored only if that key already exists in `_info`.
        /// </summary>
        private void _GetInfo(HtmlNode body)
        {
            HtmlNode goodsData = body.SelectSingleNode(".//table[@id = \"goodsdata\"]");
            if (goodsData != null)
            {
                foreach (HtmlNode node in goodsData.SelectNodes(".//th"))
                {
                    string key = node.InnerText.Replace("：", "");
                    if (_info.Keys.Contains(key))
                    {
                        HtmlNode nextSibling = node.NextSibling;
                        // Skips non-td siblings such as whitespace text. If no td follows, this
                        // throws into the catch of `RefreshDetails`, which then returns false.
                        while (!nextSibling.Name.Equals("td"))
                        {
                            nextSibling = nextSibling.NextSibling;
                        }
                        _info[key] = HtmlDoc.Decode(nextSibling.InnerText.Replace("[發行商品]", ""));
                    }
                }
                // The cart checks run in order and later matches overwrite earlier ones. The
                // priority is therefore stopped, then low, then empty, then available.
                var cart = goodsData.SelectSingleNode(".//div[@class = \"g_shopcar\"]");
                if (cart != null)
                {
                    _stock = "有り";
                }
                var emptyCart = goodsData.SelectSingleNode(".//div[@class = \"g_shopcar_empty\"]");
                if (emptyCart != null)
                {
                    _stock = "無し";
                }
                var lowCart = goodsData.SelectSingleNode(".//div[@class = \"g_shopcar_low\"]");
                if (lowCart != null)
                {
                    _stock = "残り僅か";
                }
                var stopSellCart = goodsData.SelectSingleNode(".//div[@class = \"g_shopcar_stopsell\"]");
                if (stopSellCart != null)
                {
                    _stock = "販売停止";
                }
                if (_stock == "")
                {
                    _stock = "未公開";
                }

                var bigimage = goodsData.SelectSingleNode(".//a[@rel = \"Article_BIG\"]");
                if (bigimage != null) {
                    // This href is stored without the Site prefix used for the other links.
                    _imageUri.Add(HtmlDoc.Decode(bigimage.Attributes["href"].Value));
                }
            }
        }

        /// <summary>
        /// Fills `reference` from the base, then for each language with hits merges the first hit's
        /// extended info. Only non-empty values for keys already in `_info` are copied. It fills
        /// the artist name from a singer field when still empty and records the hit's URL; the last
        /// language enumerated with hits sets the YesAsia URL. It then splits full-width
        /// parenthesised readings off the Japanese artist name and always returns true.
        /// </summary>
        public override bool GetExtendedInfo(out IDictionary<string, string> reference)
        {
            base.GetExtendedInfo(out reference);

            foreach (KeyValuePair<string, List<Record>> e in _yesasiaRecord)
            {
                if (e.Value.Count > 0)
                {
                    IDictionary<string, string> yesasia;
                    var recordYesAsia = e.Value[0];
                    recordYesAsia.GetExtendedInfo(out yesasia);
                    foreach (var kv in yesasia)
                    {
                        if (_info.ContainsKey(kv.Key))
                        {
                            if (kv.Value.Length > 0)
                            {
                                _info[kv.Key] = kv.Value.Clone() as string;
                            }
                        }
                    }

                    if (e.Key.Equals("ja") && _info["アーティスト名"].Equals(string.Empty))
                    {
                        _info["アーティスト名"] = (!yesasia["アーティスト名"].Equals(string.Empty)) ? yesasia["アーティスト名"] : yesasia["歌手名"];
                    }
                    else if (e.Key.Equals("en") && _info["Artist Name(s)"].Equals(string.Empty))
                    {
                        _info["Artist Name(s)"] = (!yesasia["Artist Name(s)"].Equals(string.Empty)) ? yesasia["Artist Name(s)"] : yesasia["Singer Name(s)"];
                    }
                    _info["URL(YesAsia)"] = recordYesAsia.Uri;
                }
            }

            // "山田（ヤマダ）" leaves the name "山田" and sets the katakana field to "ヤマダ"; several
            // readings are joined with "|".
            Regex regex = new Regex(@"（[^）]*）");
            var matches = regex.Matches(_info["アーティスト名"]);
            if (matches.Count > 0)
            {
                string stemp = string.Empty;
                foreach (Match match in matches)
                {
                    stemp += "|";
                    stemp += match.Value.Replace("（", "").Replace("）", "");
                    _info["アーティスト名"] = _info["アーティスト名"].Replace(match.Value, "");
                }
                _info["アーティスト名(カタカナ)"] = stemp.Trim(new char[] { '|' });                
            }
            reference = _info;
            return true;
        }
    }
}
