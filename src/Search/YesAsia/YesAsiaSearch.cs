/*
 * Searches a store site for one keyword by posting its search form, then builds a record for each
 * hit from that item's own page. Do and DoAsync accept only a key condition and pass its first key
 * to DoSearch; DoAsync runs it on a background task. The language chosen at construction, either
 * "ja" or "en", sets the form URL, the label list, which result-count parser runs, and which
 * section headings and language-tagged spans each record reads. DoSearch reads the result count
 * first. The count parsers can swap in the out-of-stock results page through their ref parameter
 * before the item links are walked. _homepage is static, so every instance shares the value set by
 * the most recent language constructor.
 */
using Velnefen.Search.HtmlParser;
using System.Text.RegularExpressions;
using Velnefen.Net;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Velnefen.Search.YesAsia
{
    class YesAsia : Search
    {
        /// <summary>
        /// Static, so building an instance for another language changes this value for instances
        /// that already exist; DoSearch passes it to GetByPost with each form post.
        /// </summary>
        private static string _homepage = string.Empty;
        private string _lang = string.Empty;
        /// <summary>
        /// Set by DoSearch from the count parsers. Zero ends the search before any item is read.
        /// </summary>
        private int _ResultNumber = 0;
        private string _Query = string.Empty;

        /// <summary>
        /// Chains to the parameterless constructor first, because _Query is built from Site and
        /// Site is only set there. Any language other than "ja" or "en" falls back to "ja", so "fr"
        /// gets the Japanese URLs and labels. A null lang throws on the first Equals call.
        /// </summary>
        public YesAsia(string lang) : this()
        {
            if (!lang.Equals("ja") && !lang.Equals("en"))
            {
                lang = "ja";
            }
            _lang = lang;
            _homepage = string.Format("http://www.yesasia.com/global/{0}/home.html", lang);

            _Query = Site + string.Format("/global/{0}/redirect-search-result-page.html", lang);

            if (lang.Equals("ja"))
            {
                // Only the Japanese list carries "Our Price", the key RefreshDetails stores the
                // price under in both languages; the English list has "Action Director" instead.
                _header = new List<string>() { "YesAsia.com 内容紹介", "Our Price", "タイトル(YesAsia)", "アーティスト名", "歌手名",
                                               "監督", "プロデューサー", "発売日", "言語", "字幕", "制作国", "ディスク・フォーマット", "映像方式", "備考", "音声情報", "ディスクの種類", "リージョンコード", "再生時間", "発行元", "パッケージの重量", "発送単位", 
                                               "YesAsia 商品番号", "商品情報 / 収録曲"};
            }
            else
            {
                _header = new List<string>() { "Product Title", "Artist Name(s)", "Singer Name(s)", "Director", "Action Director", "Producer",
                                               "Release Date", "Language", "Subtitles", "Country of Origin", "Disc Format(s)", "Other Information", "YesAsia Editorial Description", "Picture Format", "Sound Information", "Region Code", "Duration", "Publisher", "Package Weight", "Shipment Unit", 
                                               "YesAsia Catalog No.", "Product Information / Track List"};
            }
        }

        public YesAsia()
        {
            Site = "http://www.yesasia.com";
            Xml = "YesAsia.xml";
        }

        /// <summary>
        /// A key condition with no keys, or any other status, gives null rather than an empty list.
        /// Only the first key is searched, and cond.Limit becomes DoSearch's capacity.
        /// </summary>
        public override List<Record> Do(Condition cond)
        {
            string keyword = string.Empty;
            switch (cond.Status)
            {
                case CondStatus.CondKeys:
                    if (cond.Keys.Count == 0)
                    {
                        return null;
                    }
                    keyword = cond.Keys[0];
                    break;
                default:// Unexpected
                    return null;
            }
            return DoSearch(keyword, cond.Limit);
        }

        /// <summary>
        /// Makes the same checks as Do but reports them as false. Otherwise it returns true once
        /// the task is queued, before any request is made, so true does not mean anything was
        /// found.
        /// </summary>
        public override bool DoAsync(Condition cond)
        {
            string keyword = string.Empty;
            switch (cond.Status)
            {
                case CondStatus.CondKeys:
                    if (cond.Keys.Count == 0)
                    {
                        return false;
                    }
                    keyword = cond.Keys[0];
                    break;
                default:// Unexpected
                    return false;
            }

            Task.Factory.StartNew(() =>
                {
                    DoSearch(keyword, cond.Limit);
                    return;
                });
            return true;
        }

        private string _GetPostArticle(string keyword)
        {
            // The keyword goes into the form body URL-encoded in UTF-8, the encoding GetByPost sends.
            return string.Format("idf0_hf_0=&search={0}&searchHandlerBeanId=browse.search.handler", HttpUtility.UrlEncode(keyword));
        }

        /// <summary>
        /// Any exception, including the one thrown for a missing document, ends the walk and
        /// returns whatever was collected so far. A record whose detail page fails to refresh is
        /// left out and does not count toward capacity. Example: capacity 3 with five links where
        /// the second refresh fails gives records 1, 3 and 4.
        /// </summary>
        private List<Record> DoSearch(string keyword, int capacity)
        {
            List<Record> list = new List<Record>();

            try
            {
                HtmlDocument doc = htmldoc.GetByPost(_Query, _homepage, _GetPostArticle(keyword));
                if (doc == null || doc.DocumentNode == null)
                {
                    // Thrown only to reach the catch below, which returns the empty list.
                    throw new Exception();
                }
                HtmlNode body = doc.DocumentNode.SelectSingleNode(@"//html[1]//body[1]");

                // Get number of query result
                _ResultNumber = (_lang.Equals("ja") ? 
                                    _GetJaResultNumber(keyword, ref body) : _GetEnResultNumber(keyword, ref body));
                // At this point body may be the out-of-stock results page the count parser
                // fetched. A count of zero, including one the parser could not read, returns the
                // empty list.
                if (_ResultNumber == 0)
                {
                    return list;
                }

                // Get a brief of albums.
                foreach (HtmlNode dd in body.SelectNodes(@".//dd[@class = ""description""]"))
                {
                    // A capacity of 0 means no limit.
                    if (capacity > 0 && list.Count >= capacity)
                    {
                        break;
                    }
                    HtmlNode a = dd.SelectSingleNode(@"./a[@class = ""title""]");
                    if (a != null)
                    {
                        // The decoded href is appended to Site, so a site-relative path is
                        // expected. An anchor without href throws, which ends the loop with the
                        // records gathered so far.
                        string link = Site + HtmlDoc.Decode(a.Attributes["href"].Value);
                        YesAsinRecord record = new YesAsinRecord(this, link, _lang);
                        if (record.RefreshDetails())
                        {
                            list.Add(record);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return list;
        }

        /// <summary>
        /// Reads the count from the Japanese results message. The matched text has the keyword, the
        /// fixed wording around the number and the commas removed, so a count shown as 1,234 gives
        /// 1234. Any exception leaves the count reached so far, usually 0.
        /// </summary>
        private int _GetJaResultNumber(string keyword, ref HtmlNode body)
        {
            int result_number = 0;
            HtmlNode resultmsg_div = body.SelectSingleNode(@".//div[@class = ""resultmsg""]");
            if (resultmsg_div == null)
            {
                return result_number;
            }
            try
            {
                // Get number of query result.
                Regex regex = new Regex(Regex.Escape(keyword) + "の検索結果 \\(全[0-9, ]*件\\)");
                Match m = regex.Match(resultmsg_div.InnerText);
                if (m.Success)
                {
                    result_number = int.Parse(m.Value.Replace(keyword + "の検索結果 (全", "").Replace("件)", "").Replace(",", ""));
                }

                // [Include out-of-stock items] check.
                IEnumerable<HtmlNode> outofstock_a = body.SelectNodes(@".//a").Where((a) => { return a.InnerText.StartsWith("入荷予定のない商品も含める"); });
                // Falls back to the out-of-stock link only when the main message gave no count.
                // The first parenthesised number in the link's parent text is taken, so "(12)"
                // gives 12.
                if (result_number == 0 && outofstock_a != null && outofstock_a.Count() > 0)
                {
                    HtmlNode a_node = outofstock_a.First();
                    resultmsg_div = a_node.ParentNode;
                    regex = new Regex("\\([0-9,]*\\)");
                    m = regex.Match(resultmsg_div.InnerText);
                    if (m.Success)
                    {
                        result_number = int.Parse(m.Value.Replace("(", "").Replace(")", "").Replace(",", ""));
                    }
                    if (result_number > 0)
                    {
                        // Replaces the caller's body through the ref parameter, so DoSearch lists
                        // items from this page. If the fetch fails, the exception is caught here:
                        // the positive count is still returned and body keeps the original page.
                        HtmlDocument doc = htmldoc.GetRelative(a_node.Attributes["href"].Value);
                        body = doc.DocumentNode.SelectSingleNode(@"//html[1]//body[1]");
                    }
                }
            }
            catch (Exception)
            {
            }
            return result_number;
        }

        /// <summary>
        /// English counterpart of _GetJaResultNumber, with the same two steps. For example, a
        /// message reading Your search results for "abc" (25 results) gives 25.
        /// </summary>
        private int _GetEnResultNumber(string keyword, ref HtmlNode body)
        {
            int result_number = 0;
            HtmlNode resultmsg_div = body.SelectSingleNode(@".//div[@class = ""resultmsg""]");
            if (resultmsg_div == null)
            {
                return result_number;
            }
            try
            {
                // Get number of query result.
                Regex regex = new Regex("Your search results for \"" + Regex.Escape(keyword) + "\" \\([0-9,]* results\\)");
                Match m = regex.Match(resultmsg_div.InnerText);
                if (m.Success)
                {
                    // The pattern allows digits and commas; the commas are stripped before parsing,
                    // so "(1,234 results)" gives 1234.
                    result_number = int.Parse(m.Value.Replace("Your search results for \"" + keyword + "\" (", "").Replace(" results)", "").Replace(",", ""));
                }

                // [Include out-of-stock items] check.
                IEnumerable<HtmlNode> outofstock_a = body.SelectNodes(@".//a").Where((a) => { return a.InnerText.StartsWith("Include Out of Stock items in results"); });
                if (result_number == 0 && outofstock_a != null && outofstock_a.Count() > 0)
                {
                    HtmlNode a_node = outofstock_a.First();
                    resultmsg_div = a_node.ParentNode;
                    regex = new Regex("\\([0-9,]*\\)");
                    m = regex.Match(resultmsg_div.InnerText);
                    if (m.Success)
                    {
                        result_number = int.Parse(m.Value.Replace("(", "").Replace(")", "").Replace(",", ""));
                    }
                    if (result_number > 0)
                    {
                        // As in the Japanese parser, success swaps the page DoSearch walks; a
                        // failed fetch keeps the old body and the count already found.
                        HtmlDocument doc = htmldoc.GetRelative(a_node.Attributes["href"].Value);
                        body = doc.DocumentNode.SelectSingleNode(@"//html[1]//body[1]");
                    }
                }
            }
            catch (Exception)
            {
            }
            return result_number;
        }
    }


    /// <summary>
    /// Keeps the search language so the heading texts and the language-tagged spans it matches
    /// follow the page's language.
    /// </summary>
    class YesAsinRecord : Record
    {
        private string _lang = "ja";

        public YesAsinRecord(ISearch engine, string url, string lang) : base(engine, url)
        {
            _lang = lang;
        }

        /// <summary>
        /// The page is fetched outside the try, so a failure there reaches the caller; inside
        /// DoSearch that ends the whole search. The method returns true once every part header has
        /// been visited without an exception, even if nothing was filled. Headers that match none
        /// of the three texts are ignored.
        /// </summary>
        public override bool RefreshDetails()
        {
            bool result = false;

            HtmlDocument doc = htmldoc.Get(_link);
            try
            {
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }
                HtmlNode body = doc.DocumentNode.SelectSingleNode(@"//html[1]//body[1]");

                // Get price.
                HtmlNode span = body.SelectSingleNode(@".//span[@class = ""ourprice""]");
                if (span != null)
                {
                    // This key is written for both languages.
                    _info["Our Price"] = span.InnerText;
                }

                // Get detailed information.
                HtmlNodeCollection h4s = body.SelectNodes(@".//h4[@class =""partheader""]");
                foreach (HtmlNode header in h4s)
                {
                    if (header.InnerText.Contains(_lang.Equals("ja") ? "内容紹介" : "YesAsia Editorial Description"))
                    {
                        // The header's parent is passed so each parser can find the heading and
                        // its content div as siblings.
                        _GetIntro(header.ParentNode);
                    }
                    else if (header.InnerText.Contains(_lang.Equals("ja") ? "テクニカル・インフォメーション" : "Technical Information"))
                    {
                        _GetInfomation(header.ParentNode);
                    }
                    else if (header.InnerText.Contains(_lang.Equals("ja") ? "商品情報" : "Product Information"))
                    {
                        _GetAlbum(header.ParentNode);
                    }
                }

                result = true;
            }
            catch (Exception)
            {
            }
            return result;
        }

        // 内容紹介
        private void _GetIntro(HtmlNode div)
        {
            HtmlNode header = div.SelectSingleNode(@"./h4[@class =""partheader""]");
            HtmlNode content_div = div.SelectSingleNode(@"./div[@id =""description""]");
            HtmlNode info_div = null;
            if (content_div != null)
            {
                info_div = content_div.SelectSingleNode(@"./div[@class =""infoContent""]");
            }
            if (info_div != null && _info.ContainsKey(HtmlDoc.Decode(header.InnerText)))
            {
                _info[HtmlDoc.Decode(header.InnerText)] = HtmlDoc.Decode(info_div.InnerText).Replace("\n", "<BR>");
            }
        }

        // テクニカル・インフォメーション
        private void _GetInfomation(HtmlNode div)
        {
            HtmlNode content_div = div.SelectSingleNode(@"./div[@id =""techInfo""]");
            HtmlNode info_div = null;
            if (content_div != null)
            {
                info_div = content_div.SelectSingleNode(@"./div[@class =""infoContent""]");
            }
            if (info_div != null)
            {
                // Values are gathered here and copied afterwards, because assigning into _info
                // while the loops below enumerate it would throw.
                IDictionary<string, string> _temp = new Dictionary<string, string>();
                HtmlNodeCollection trs = info_div.SelectNodes(@".//tr[@valign =""top""]");
                foreach (HtmlNode tr in trs)
                {
                    if (tr.Attributes.Contains("class") && tr.Attributes["class"].Value.Equals("cl"))
                    {
                        foreach (KeyValuePair<string, string> pair in _info)
                        {
                            // For example, "Region Code: 3" splits into "Region Code" and " 3",
                            // and only the first part is tested against the keys.
                            string[] tab = tr.InnerText.Trim().Split(new string[] {":"}, System.StringSplitOptions.RemoveEmptyEntries);
                            if (pair.Key.Contains(tab[0]))
                            {
                                HtmlNodeCollection spans = tr.SelectNodes(@".//span");
                                IEnumerable<HtmlNode> content_span = spans.Where((a) =>
                                    {
                                        return a.Attributes.Contains("class") && a.Attributes["class"].Value.Contains(_lang);
                                    });
                                if (content_span != null && content_span.Count() > 0)
                                {
                                    HtmlNode span = content_span.First();
                                    // Add throws if an earlier row already mapped to this key;
                                    // RefreshDetails then catches it and returns false.
                                    _temp.Add(pair.Key, HtmlDoc.Decode(span.InnerText.Trim()));
                                }
                                break;
                            }
                        }
                        continue;
                    }

                    foreach (KeyValuePair<string, string> pair in _info)
                    {
                        string[] tab = tr.InnerText.Trim().Split(new string[] { ":" }, System.StringSplitOptions.RemoveEmptyEntries);
                        if (pair.Key.Contains(tab[0]))
                        {
                            // The value is the row text with the key and every colon removed, so a
                            // value that itself contains colons loses them.
                            _temp.Add(pair.Key, HtmlDoc.Decode(tr.InnerText.Trim().Replace(pair.Key, "").Replace(":", "").Trim()));
                            break;
                        }
                    }
                }
                foreach (KeyValuePair<string, string> pair in _temp)
                {
                    // Empty values are skipped so they do not overwrite a value already present.
                    if (pair.Value.Length > 0)
                    {
                        _info[pair.Key] = pair.Value;
                    }
                }
            }
        }

        // 商品情報
        private void _GetAlbum(HtmlNode div)
        {
            HtmlNode header = div.SelectSingleNode(@"./h4[@class =""partheader""]");
            HtmlNode content_div = div.SelectSingleNode(@"./div[@id =""productInfo""]");
            HtmlNode info_div = null;
            if (content_div != null)
            {
                info_div = content_div.SelectSingleNode(@"./div[@class =""infoContent""]");
            }
            if (info_div != null && _info.ContainsKey(HtmlDoc.Decode(header.InnerText)))
            {
                _info[HtmlDoc.Decode(header.InnerText)] = HtmlDoc.Decode(info_div.InnerHtml);
            }
        }

        /// <summary>
        /// Passes back _info itself rather than a copy, so later changes made through the returned
        /// dictionary reach this record.
        /// </summary>
        public override bool GetExtendedInfo(out IDictionary<string, string> reference)
        {
            base.GetExtendedInfo(out reference);
            reference = _info;
            return true;
        }
    }
}
