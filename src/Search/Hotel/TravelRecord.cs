/*
 * Builds one hotel record from a list item and its detail page. GetBrief takes the name and link
 * from the list node and strips the query string. RefreshDetails downloads that link and fills
 * _info with location, tags, photos, address, access, coordinates and labeled facts, so GetBrief
 * has to run first. GetExtendedInfo copies the name and link into _info before handing over to the
 * base class. The _isJapan flag decides whether the continent and country come from the breadcrumb
 * or from fixed values.
 */
using System;
using System.Collections.Generic;
using Velnefen.Net;
using Velnefen.Search.HtmlParser;

namespace Velnefen.Search.Hotel {
    public class TravelRecord : Record {
        /// <summary>
        /// Set only by the two-argument constructor; with the other constructor it stays false and
        /// the breadcrumb is used.
        /// </summary>
        private bool _isJapan;


        public TravelRecord(ISearch engine) : base(engine) { }
        public TravelRecord(ISearch engine, bool isJp)
            : base(engine) {
            _isJapan = isJp;
        }
        /// <summary>
        /// Tries the ranking-crown heading link first and then the hotel_name paragraph link; if
        /// neither exists, _name and _link are left as they were and only the base result counts.
        /// </summary>
        public override bool GetBrief(HtmlNode node) {
            HtmlNode atag = null;
            if (node.SelectSingleNode("./div[starts-with(@class , \"ranking_crown\")]/h2/a[@href]") != null)
                atag = node.SelectSingleNode("./div[starts-with(@class , \"ranking_crown\")]/h2/a[@href]");
            else if (node.SelectSingleNode(".//p[@class = \"hotel_name\"]/a[@href]") != null)
                atag = node.SelectSingleNode(".//p[@class = \"hotel_name\"]/a[@href]");
            if (atag != null) {
                _name = atag.InnerText.Trim();
                _link = Engine.Site + atag.Attributes["href"].Value;
                // The query string is cut off, so for example site + "/h/12/?x=1" becomes site +
                // "/h/12/".
                if (_link.IndexOf("?") > 0)
                    _link = _link.Substring(0, _link.IndexOf("?"));
            }

            return base.GetBrief(node);
        }

        /// <summary>
        /// Fills _info from the detail page. Any failure, including a missing breadcrumb or a null
        /// node, is caught and only traced under "Check", and the method then returns false.
        /// </summary>
        public override bool RefreshDetails() {
            bool res = false;
            try {
                HtmlDocument htmldoc = base.htmldoc.Get(_link, "UTF-8");
                if (htmldoc == null || htmldoc.DocumentNode == null)
                    throw new Exception();

                HtmlNode body = htmldoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                // Breadcrumb links for areas start at position 4 on links containing "overseas"
                // and at position 2 on all others.
                int startidx = (_link.Contains("overseas")) ? 4 : 2;
                HtmlNodeCollection nlst = body.SelectNodes(".//*[@typeof = \"v:Breadcrumb\"]/a");

                // 取得位置以及類別關鍵字
                if (!_isJapan) {
                    // The breadcrumb's third and fourth links are taken as continent and country.
                    _info["continent"] = HtmlDoc.Decode(nlst[2].InnerText);
                    _info["country"] = HtmlDoc.Decode(nlst[3].InnerText);
                }
                else {
                    _info["continent"] = "アジア";
                    _info["country"] = "日本";
                }
                // Up to four area columns are filled: with 7 breadcrumb links and startidx 4,
                // Min(3, 4) gives area_1 to area_3 from positions 4 to 6; with fewer links than
                // startidx, none are filled.
                for (int i = startidx; i < startidx + Math.Min(nlst.Count - startidx, 4); i++)
                    _info["area_" + (i - startidx + 1)] = HtmlDoc.Decode(nlst[i].InnerText);

                // At most the first four category labels become tag1 to tag4.
                nlst = body.SelectNodes(".//span[@class = \"ico_category\"]");
                if (nlst != null)
                    for (int i = 0; i < Math.Min(nlst.Count, 4); i++)
                        _info["tag" + (i + 1)] = HtmlDoc.Decode(nlst[i].InnerText);

                HtmlNode node = body.SelectSingleNode(".//h1[@class = \"group\"]/span[@class = \"eng\"]");
                if (node != null)
                    _info["name_en"] = HtmlDoc.Decode(node.InnerText);

                // The first four nofollow links' hrefs become photo1 to photo4.
                nlst = body.SelectNodes(".//a[@rel = \"nofollow\"]");
                if (nlst != null)
                    for (int i = 0; i < Math.Min(nlst.Count, 4); i++)
                        _info["photo" + (i + 1)] = nlst[i].Attributes["href"].Value;

                HtmlNode divnode = body.SelectSingleNode(".//div[@class = \"shisetsu_address\"]");
                if (divnode != null) {

                    // The address is read from the first child of the first dd only, while access
                    // takes all the text of the second dd.
                    if (divnode.SelectSingleNode(".//dd[1]") != null)
                        _info["address"] = HtmlDoc.Decode(divnode.SelectSingleNode(".//dd[1]").FirstChild.InnerText).Trim();

                    if (divnode.SelectSingleNode(".//dd[2]") != null)
                        _info["access"] = HtmlDoc.Decode(divnode.SelectSingleNode(".//dd[2]").InnerText).Trim();
                }

                // The map240 image is used when present, otherwise the hotel_map image.
                HtmlNode mapnode = (body.SelectSingleNode(".//div[@class = \"map240\"]/p/a/img") == null) ?
                    body.SelectSingleNode(".//div[@class = \"hotel_map\"]/p/a/img") :
                    body.SelectSingleNode(".//div[@class = \"map240\"]/p/a/img");
                if (mapnode != null) {
                    System.Text.RegularExpressions.Regex r =
                        new System.Text.RegularExpressions.Regex("center=[0-9\\.,]*");
                    System.Text.RegularExpressions.Match m = r.Match(mapnode.Attributes["src"].Value);
                    if (m.Success) {
                        // A center value holds latitude and then longitude: "center=35.6,139.7"
                        // gives latitude 35.6 and longitude 139.7; any count other than two parts
                        // is ignored.
                        string[] l = m.Value.Replace("center=", "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        if (l.Length == 2) {
                            _info["latitude"] = l[0];
                            _info["longitude"] = l[1];
                        }
                    }
                    else {
                        // Without center, latitude and longitude are looked for separately as lat=
                        // and lon= values in the same src.
                        System.Text.RegularExpressions.Regex latRegex =
                            new System.Text.RegularExpressions.Regex("lat=[0-9\\.]*");
                        System.Text.RegularExpressions.Match lat = latRegex.Match(mapnode.Attributes["src"].Value);
                        if (lat.Success)
                            _info["latitude"] = lat.Value.Replace("lat=", "");

                        System.Text.RegularExpressions.Regex lonRegex =
                            new System.Text.RegularExpressions.Regex("lon=[0-9\\.]*");
                        System.Text.RegularExpressions.Match lon = lonRegex.Match(mapnode.Attributes["src"].Value);
                        if (lon.Success)
                            _info["longitude"] = lon.Value.Replace("lon=", "");
                    }
                }

                // The labeled dl groups run last, so their address and access replace the values
                // read above; those two checks are separate ifs, but the rest form an else-if
                // chain, so each dl fills at most one of them.
                foreach (HtmlNode one in body.SelectNodes(".//dl[@class = \"group\"]")) {
                    if (one.InnerText.Contains("住所："))
                        _info["address"] = HtmlDoc.Decode(one.SelectSingleNode("./dd").InnerText);

                    if (one.InnerText.Contains("アクセス："))
                        _info["access"] = HtmlDoc.Decode(one.SelectSingleNode("./dd").InnerText);

                    if (one.InnerText.Contains("営業時間："))
                        _info["opening_hours"] = HtmlDoc.Decode(one.SelectSingleNode("./dd").InnerText);

                    else if (one.InnerText.Contains("休業日："))
                        _info["close_day"] = HtmlDoc.Decode(one.SelectSingleNode("./dd").InnerText);

                    else if (one.InnerText.Contains("URL："))
                        _info["home_page"] = HtmlDoc.Decode(one.SelectSingleNode("./dd").InnerText);

                    else if (one.InnerText.Contains("一人当たり予算："))
                        _info["fees"] = HtmlDoc.Decode(one.SelectSingleNode("./dd").InnerText);

                    else if (one.InnerText.Contains("利用形態："))
                        _info["good_for"] = HtmlDoc.Decode(one.SelectSingleNode("./dd").InnerText);
                }
                // Reached only when every step above ran without an exception.
                res = true;
            }
            catch (Exception) {
                System.Diagnostics.Trace.WriteLine(_link, "Check");
            }
            return res;
        }


        /// <summary>
        /// The name and link are written into _info just before the base class builds the
        /// reference, so they overwrite any earlier values under those keys.
        /// </summary>
        public override bool GetExtendedInfo(out IDictionary<String, String> reference) {
            _info["name"] = _name;
            _info["URL"] = _link;
            return base.GetExtendedInfo(out reference);
        }
    }
}
