/*
 * Runs a keyword search against the site's jp search page and turns the result into IkeaRecord
 * objects. Search fetches the results page and takes one of three paths. A listing page is walked
 * down a fixed chain of nested divs to the products table, giving one record per product
 * container. A page that is already a product page, or has no body, becomes one record built from
 * the search URL itself. A page that did not load falls back to IkeaCategory.Path, which treats
 * the keywords as a catalogue path. Each valid record is added to the returned list and passed at
 * once to every handler subscribed to the static IkeaEventHander event.
 */
using System;
using Velnefen.Net;
using System.Collections.Generic;
using Velnefen.Search.HtmlParser;

namespace Velnefen.Search.Ikea
{
    /// <summary>
    /// Ikea 複雑な処理を必要とするときに使i利用するクラスです。
    /// </summary>
    public class Ikea
    {
        // サイト
        private static string site = @"http://www.ikea.com";
        /// <summary>
        /// Only "jp" is defined, and Site and urlQuery always look up that key. Static initializers
        /// run in text order, so site and area must stay above urlQuery, which reads both.
        /// </summary>
        private static Dictionary<string,string> area = new Dictionary<string,string>(){{"jp","/jp/ja"}};
        /// <summary>
        /// Search keywords are appended URL-encoded after "query=".
        /// </summary>
        private static string urlQuery = site + area["jp"] +  "/search/?query=";
        /// <summary>
        /// Incremented for every product container seen, valid or not, across all searches. It is
        /// static and never reset here.
        /// </summary>
        private static int count = 0;

        /// <summary>
        /// 関数委譲の型定義
        /// </summary>
        public delegate void _IkeaEvent(IkeaRecord newrecord);
        // Ikea検索 メタ情報
        private static _IkeaEvent handlers = null;

        /// <summary>
        /// 検索イベント型
        /// </summary>
        public static event _IkeaEvent IkeaEventHander
        {
            // Subscriptions are static, so every caller shares them. Search invokes handlers
            // synchronously.
            add { handlers += value; }
            remove { handlers -= value; }
        }

        /// <summary>
        ///  サイトURLを取得します。
        /// </summary>
        /// <param name="country">国名　空なら全体</param>
        /// <returns>サイトURL</returns>
        public static string  Site(string country)
        {
            // Only the empty string selects the bare site. Any other value, including null or
            // another country, gets the jp path: Site("us") returns site + "/jp/ja".
            if(country == string.Empty)
            {
                return site;
            }
            return site + area[ "jp" ];
        }

        /// <summary>
        /// キーワードで商品を検索し、見つかったレコードの一覧を返します。
        /// </summary>
        /// <param name="keywords">キーワード</param>
        /// <returns></returns>
        public static List<IkeaRecord> Search(string keywords)
        {
            //  キーワード置換
            string keySearch = System.Web.HttpUtility.UrlEncode(keywords);
            HtmlDoc hd = new HtmlDoc();
            // Spaces become '+', and '&', '#', '%', '+' and non-ASCII characters are escaped in UTF-8.
            Velnefen.Search.HtmlParser.HtmlDocument htmldoc = hd.Get(urlQuery + keySearch, "UTF-8");
            List<IkeaRecord> list = new List<IkeaRecord>();

            try
            {
                // A document that did not load skips straight to the category fallback.
                if (htmldoc != null && htmldoc.DocumentNode != null)
                {
                    HtmlNode body = htmldoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                    // 複数件
                    if (body != null && body.Id != "productDisplay")
                    {
                        // 製品一覧
                        HtmlNode element = HtmlDoc.GetInner(body, "div", "id", "allContent");
                        element = HtmlDoc.GetInner(element, "div", "id", "mainPadding");
                        element = HtmlDoc.GetInner(element, "div", "id", "main");
                        element = HtmlDoc.GetInner(element, "div", "class", "rightContent");
                        element = HtmlDoc.GetInner(element, "div", "id", "productsContainer");
                        HtmlNode TableBase = HtmlDoc.GetInner(element, "table", "id", "productsTable");
                        if (TableBase.Id == "productsTable")
                        {
                            foreach (HtmlNode tr in TableBase.SelectNodes("tr"))
                            {
                                foreach (HtmlNode td in tr.SelectNodes("td"))
                                {
                                    // 各行
                                    HtmlNode div = td.SelectSingleNode(".//div[1]");
                                    // Cells whose first div is not a productContainer are skipped
                                    // and not counted.
                                    if (div != null && div.Attributes["class"].Value.Trim() == "productContainer")
                                    {
                                        count++;
                                        HtmlNode a = div.SelectSingleNode(".//div[1]//div[1]//a");
                                        // 新規レコード追加
                                        IkeaRecord record = new IkeaRecord(site + a.Attributes["href"].Value.Trim());
                                        if (record.isValid)
                                        {
                                            list.Add(record);

                                            // Handlers run on this thread before the next product
                                            // is read. An exception from a handler is caught below
                                            // and ends the search with the records gathered so
                                            // far.
                                            if (handlers != null)
                                            {
                                                handlers(record);
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                    else  // 対象が１件
                    {
                        // 新規レコード追加
                        IkeaRecord record = new IkeaRecord(urlQuery + keySearch);
                        // The search URL is fetched again as the record's page, because the search
                        // answered with a product page. When the body was missing, IkeaRecord
                        // keeps the record only if its own fetch finds a productDisplay body.
                        if (record.isValid)
                        {
                            list.Add(record);

                            if (handlers != null)
                            {
                                handlers(record);
                            }
                        }
                    }
                }
                else
                {
                    // The raw keywords, not the encoded form, are appended to the catalogue URL.
                    string targetUrl = IkeaCategory.Path(keywords);
                    if (targetUrl.Length > 0)
                    {
                        IkeaRecord record = new IkeaRecord(targetUrl);
                        if (record.isValid)
                        {
                            list.Add(record);

                            if (handlers != null)
                            {
                                handlers(record);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Any exception ends the walk silently; the list holds whatever was added before it.
            return list;
        }
    }
}
