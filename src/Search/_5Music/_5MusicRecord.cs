/*
 * Builds records for a music shop site whose product pages are identified by a cdno query
 * parameter. Both GetBrief overloads store the product link and copy the cdno number into the cdno
 * entry, the OTHER identifier and the name. RefreshDetails downloads the page as UTF-8 and fills
 * the extended-info entries that the base constructor seeded from the engine's columns, by finding
 * each key's label cell. It then adds the release-date split, the image, the buy-button flag, the
 * description and the track list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Velnefen.Search.HtmlParser;
using Velnefen.Net;

namespace Velnefen.Search._5Music
{
    class _5MusicRecord : Record
    {
        public _5MusicRecord(ISearch engine) : base(engine) { }

        public bool GetBrief(string url)
        {
            bool ret = false;
            try
            {
                this._link = url;
                Regex rxn = new Regex(@"cdno=[0-9]*");
                Match _cdno = rxn.Match(this._link);
                // For a url ending in cdno=12345 the value is 12345; the method returns true only
                // when cdno= is found, and a match with no digits still counts.
                if (_cdno.Success)
                {
                    this._info["cdno"] = this.ID[Code.OTHER] = this._name = _cdno.Value.Replace("cdno=", "");
                    this._info["URL"] = this._link;
                    ret = true;
                }
            }
            catch (Exception) { }
            return ret;
        }
        public override bool GetBrief(HtmlNode node)
        {
            try
            {
                // The href is relative and is joined to the engine's site; a missing href throws
                // and is swallowed, and the base check then returns false if no name was set.
                this._link = Engine.Site + node.Attributes["href"].Value;
                Regex rxn = new Regex(@"cdno=[0-9]*");
                Match _cdno = rxn.Match(this._link);
                if (_cdno.Success)
                {
                    this._info["cdno"] = this.ID[Code.OTHER] = this._name = _cdno.Value.Replace("cdno=", "");
                }
                this._info["URL"] = this._link;
            }
            catch (Exception) { }
            return base.GetBrief(node);
        }

        public override bool GetExtendedInfo(out IDictionary<string, string> reference)
        {
            return base.GetExtendedInfo(out reference);
        }
        public override bool RefreshDetails()
        {
            bool res = false;
            try
            {
                HtmlDocument doc = this.htmldoc.Get(this._link, ("UTF-8"));
                if (doc == null || doc.DocumentNode == null) throw new Exception();
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                // Skips the first and last keys in the dictionary's enumeration order; with five
                // keys, indexes 1 to 3 are looked up.
                for (int ind = 1; ind < this._info.Keys.Count - 1; ind++)
                {
                    string key = this._info.Keys.ToList()[ind];
                    // The label cell's text must start with the key followed by a space and a
                    // colon; the value is in the label cell's next element sibling.
                    HtmlNode node = body.SelectSingleNode(string.Format(@".//tr/td[starts-with (. , ""{0} :"")]", key));
                    if (node != null)
                    {
                        HtmlNode value = node.NextSibling;
                        while (value != null && value.NodeType != HtmlNodeType.Element)
                        {
                            value = value.NextSibling;
                        }
                        if (value != null && value.Name == "td")
                        {
                            HtmlNodeCollection links = value.SelectNodes("./a");
                            if (links != null)
                            {
                                foreach (HtmlNode link in links)
                                {
                                    // Anchors are removed from the value cell before its text is
                                    // read, and trailing dashes and spaces are trimmed.
                                    value.RemoveChild(link);
                                }
                            }
                            this._info[key] = HtmlDoc.Decode(value.InnerText).Trim().TrimEnd(new char[] { '-', ' ' });
                        }
                    }
                }
                Regex rxn = new Regex(@"\d{4}/\d{1,2}/\d{1,2}");
                // Reading this key throws if the engine's columns lack it, which ends the method
                // with false.
                Match rdate = rxn.Match(this._info["發行公司/日期"]);
                if (rdate.Success)
                {
                    string inst = this._info["發行公司/日期"];
                    int ind = inst.IndexOf(rdate.Value, 0);
                    if (ind > 0)
                    {
                        // Replaces the character before the date with a bar: "ABC Records
                        // 2010/5/3" has the date at index 12, which gives "ABC Records|2010/5/3".
                        // A date at index 0 is left unchanged.
                        this._info["發行公司/日期"] = inst.Substring(0, ind - 1) + "|" + inst.Substring(ind);
                    }
                }
                HtmlNode imgN = body.SelectSingleNode(@".//div[@oncontextmenu = ""return false""]/img[contains(@src , ""cdpic"")]");
                if (imgN != null)
                {
                    // The image src is site-relative, so it is decoded and prefixed with the
                    // engine's site.
                    this._info["Image"] = Engine.Site + HtmlDoc.Decode(imgN.Attributes["src"].Value);
                }
                HtmlNode buyButton = body.SelectSingleNode(@".//input[@onclick = ""addshop()""]");
                // Appends 有 when a button calling addshop() exists and 無 otherwise.
                this._info["BUYIT有無"] += (buyButton == null) ? "無" : "有";
                HtmlNode infoNode1 = body.SelectSingleNode(@".//div[@class = ""block01""]");
                if (infoNode1 != null)
                {
                    if (infoNode1.ChildNodes.Where(s => s.NodeType == HtmlNodeType.Text || s.Name == "br") != null)
                    {
                        foreach (var n in infoNode1.ChildNodes.Where(s => s.NodeType == HtmlNodeType.Text || s.Name == "br"))
                        {
                            // Text nodes and br tags are joined as raw HTML, so line breaks in the
                            // description stay as <br>.
                            this._info["説明"] += n.OuterHtml;
                        }
                    }
                }
                HtmlNode infoNode2 = body.SelectSingleNode(@".//div[@class = ""block02""]");
                if (infoNode2 != null)
                {
                    if (infoNode2.SelectNodes(".//tr") != null)
                    {
                        foreach (HtmlNode node in infoNode2.SelectNodes(".//tr"))
                        {
                            // Only rows with no nested rows are used, so the text of nested tables
                            // is not added twice; each nonempty row ends with <br>.
                            if (node.SelectSingleNode(".//tr") == null)
                            {
                                string inThis = HtmlDoc.Decode(node.InnerText).Trim();
                                if (inThis.Length > 0)
                                {
                                    this._info["曲目"] += inThis;
                                    this._info["曲目"] += "<br>";
                                }
                            }
                        }
                    }
                }

                // Any exception, including the explicit one thrown for a missing document, leaves
                // res false; entries filled before the failure are kept.
                res = true;
            }
            catch (Exception) { }
            return res;
        }
    }
}
