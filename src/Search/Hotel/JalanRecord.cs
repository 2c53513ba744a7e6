/*
 * Turns one hotel row of a jalan.net result list into a record of named columns. GetBrief reads
 * the hotel name and link from the row and fetches the row's map page for coordinates.
 * RefreshDetails relies on the link and coordinates GetBrief left: it fetches the hotel page,
 * reads its hotel number and fills each column through the XPaths of JalanRecordKey.
 * JalanRecordKey holds the column set chosen by area together with the values, and Data reads them
 * back in header order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Velnefen.Net;
using Velnefen.Search.HtmlParser;

namespace Velnefen.Search.Hotel
{
    public class JalanRecord : Record
    {
        /// <summary>
        /// Column names for an area's header. Japan gives 10 columns; the listed overseas areas
        /// give 11, adding 英語名 and 電話番号 and dropping アクセス; Other and any unlisted area give 8.
        /// </summary>
        public static string[] Keys(JalanArea area)
        {
            switch (area)
            {
                case JalanArea.Japan:
                    return new JalanRecordKey(0).Keys;

                case JalanArea.Korea:
                case JalanArea.HongKong:

                case JalanArea.BeiJing:
                case JalanArea.ShangHai:
                case JalanArea.DaLian:

                case JalanArea.Guam:
                case JalanArea.Saipan:
                case JalanArea.Hawaii:
                    return new JalanRecordKey(1).Keys;

                case JalanArea.Other:
                default:
                    return new JalanRecordKey(2).Keys;
            }
        }

        private JalanArea _area;
        /// <summary>
        /// Defaults to Japan, and _infomation keeps its initializer, column set 0.
        /// </summary>
        public JalanRecord(ISearch engine)
            : base(engine)
        {
            _area = JalanArea.Japan;
        }
        /// <summary>
        /// Chooses the column set with the same mapping as Keys, so Data lines up with the header
        /// Jalan built for the same area.
        /// </summary>
        public JalanRecord(ISearch engine, JalanArea area)
            : this(engine)
        {
            _area = area;

            switch (_area)
            {
                case JalanArea.Japan:
                    _infomation = new JalanRecordKey(0);
                    break;

                case JalanArea.Korea:
                case JalanArea.HongKong:

                case JalanArea.BeiJing:
                case JalanArea.ShangHai:
                case JalanArea.DaLian:
                case JalanArea.Guam:
                case JalanArea.Saipan:
                case JalanArea.Hawaii:
                    _infomation = new JalanRecordKey(1);
                    break;

                case JalanArea.Other:
                default:
                    _infomation = new JalanRecordKey(2);
                    break;
            }

        }
        /// <summary>
        /// Coordinates as text, in whatever form the map page gave them; they stay empty when
        /// _GetLatLon finds none.
        /// </summary>
        private string _lon = string.Empty;
        private string _lat = string.Empty;
        private JalanRecordKey _infomation = new JalanRecordKey(0);

        /// <summary>
        /// Fills name and link only when the row has the name anchor. The coordinates are looked up
        /// either way, which costs one extra page fetch for each row that has a MAP image.
        /// </summary>
        public override bool GetBrief(HtmlNode node)
        {
            HtmlNode aNode = node.SelectSingleNode(".//a[@class =\"s16_00 fb\"]");

            if (aNode != null)
            {
                _name = Velnefen.Net.HtmlDoc.Decode(aNode.InnerText);

                _link = Engine.Site + Velnefen.Net.HtmlDoc.Decode(aNode.Attributes["href"].Value);

                // Overseas links lose their query string, so .../kaigai/x/?a=1 becomes
                // .../kaigai/x/. IndexOf > 0 means a ? exists past the first character.
                if (_link.IndexOf("?") > 0 && _link.ToLower().Contains("kaigai"))
                {
                    _link = _link.Substring(0, _link.IndexOf("?"));
                }

            }

            _GetLatLon(node);

            return base.GetBrief(node);
        }


        /// <summary>
        /// Returns true only when the page loads and every step runs without an exception; it needs
        /// the _link set by GetBrief.
        /// </summary>
        public override bool RefreshDetails()
        {
            bool success = false;

            try
            {
                HtmlDocument doc = htmldoc.Get(_link, "UTF-8");

                if (doc == null || doc.DocumentNode == null)
                    throw new Exception();

                HtmlNode html = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                // The hotel number paragraph is looked up by id first, then by class.
                HtmlNode p = html.SelectSingleNode(".//p[@id = \"yado_header_num\"]") != null ? html.SelectSingleNode(".//p[@id = \"yado_header_num\"]") : html.SelectSingleNode(".//p[@class = \"yado_header_num\"]");

                
                if (p != null)
                {
                    
                    // The number follows a full-width colon. If none is found, IndexOf gives -1
                    // and Substring(pos + 1) keeps the whole text.
                    int pos = p.InnerText.IndexOf("：");


                    if (pos != 0)
                    {
                        _id[Code.OTHER] = p.InnerText.Substring(pos + 1);
                        // pos is reused only as the TryParse target. A numeric id rebuilds the
                        // link around it, so page?x=1 with id 345 becomes page?yadNo=345.
                        if (int.TryParse(_id[Code.OTHER], out pos) 
                            && _link.IndexOf("?") > 0)
                        {
                            _link = _link.Substring(0, _link.IndexOf("?"));
                            _link = _link + "?yadNo=" + _id[Code.OTHER];
                        }

                    }
                }


                // Columns with an empty XPath are skipped here and set after the loop. An img node
                // yields its src, and any other node yields its text.
                foreach (string key in _infomation.Keys)
                {
                    string xpath = _infomation.KeyXPath(key);
                    if (!xpath.Equals(string.Empty))
                    {
                        HtmlNode node = doc.DocumentNode.SelectSingleNode(xpath);

                        if (node != null)
                        {
                            if (node.Name.Equals("img"))
                            {
                                _infomation[key] = Velnefen.Net.HtmlDoc.Decode(node.Attributes["src"].Value);
                            }
                            else
                            {
                                // The row's text starts with its label (the key), which is cut off.
                                string text = Velnefen.Net.HtmlDoc.Decode(node.InnerText).Trim();
                                _infomation[key] = (text.StartsWith(key) ? text.Substring(key.Length) : text).Trim();
                            }
                        }
                    }
                }
                // These four are set last, so they hold the id, coordinates and final link
                // whatever the loop did.
                _infomation["宿番号"] = _id[Code.OTHER];
                _infomation["緯度"] = _lat;
                _infomation["経度"] = _lon;
                _infomation["じゃらんURL"] = _link;

                success = true;
            }
            catch (Exception)
            {
            }

            return success;
        }


        /// <summary>
        /// Values in Keys order, so each array lines up with the header columns.
        /// </summary>
        public string[] Data 
        { 
            get
            {
                List<string> data = new List<string>();

                foreach (string key in _infomation.Keys)
                {
                    data.Add(_infomation[key]);
                }

                return data.ToArray();
            }
        }

        /// <summary>
        /// Stores name and link in _info before handing off to the base class, which receives
        /// reference as its out argument and assigns it again.
        /// </summary>
        public override bool GetExtendedInfo(out IDictionary<string, string> reference)
        {
            _info["Name"] = _name;
            _info["URL"] = _link;

            reference = _info;

            return base.GetExtendedInfo(out reference);
        }

        private bool _GetLatLon(HtmlNode node)
        {
            bool success = false;

            try
            {
                HtmlNode view_map = node.SelectSingleNode(".//img[@alt =\"MAP\"]");

                if (view_map != null)
                {
                    HtmlNode map = view_map.ParentNode;

                    string vmapUrl = Engine.Site + Velnefen.Net.HtmlDoc.Decode(map.Attributes["href"].Value);

                    HtmlDocument doc = htmldoc.Get(vmapUrl, "UTF-8");

                    if (doc == null || doc.DocumentNode == null)
                        throw new Exception();


                    Regex regex = new Regex("lon = String\\(degreeToMilsec\\(\\\"[0-9]*\\.[0-9]*\\.[0-9]*\\.[0-9]*\\\"\\)\\)");
                    Match m = regex.Match(doc.DocumentNode.InnerText);
                    if (m.Success)
                    {
                        _lon = m.Value.Replace("lon = String(degreeToMilsec(\"", "").Replace("\"))", "");
                    }
                    regex = new Regex("lat = String\\(degreeToMilsec\\(\\\"[0-9]*\\.[0-9]*\\.[0-9]*\\.[0-9]*\\\"\\)\\)");

                    m = regex.Match(doc.DocumentNode.InnerText);
                    if (m.Success)
                    {
                        _lat = m.Value.Replace("lat = String(degreeToMilsec(\"", "").Replace("\"))", "");
                    }

                    if (_lat.Equals(string.Empty) || _lon.Equals(string.Empty))
                    {
                        // A match here replaces a value found by the first form.
                        regex = new Regex("iniPx = [0-9\\.\\-]*");
                        m = regex.Match(doc.DocumentNode.InnerText);
                        if (m.Success)
                        {
                            _lon = m.Value.Replace("iniPx =", "").Replace(";", "").Trim();
                        }
                        regex = new Regex("iniPy = [0-9\\.\\-]*");

                        m = regex.Match(doc.DocumentNode.InnerText);
                        if (m.Success)
                        {
                            _lat = m.Value.Replace("iniPy =", "").Replace(";", "").Trim();
                        }
                    }


                    if (!_lat.Equals(string.Empty) && !_lon.Equals(string.Empty))
                    {
                        success = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return success;
        }



    }

    /// <summary>
    /// The columns of one of the three column sets of JalanRecord.Keys, in header order, each with
    /// the XPath of its node on the hotel page and the value found there.
    /// </summary>
    public class JalanRecordKey
    {
        // 0 Japan; 1 the overseas areas with full hotel facts; 2 the other overseas areas.
        private static readonly string[][] _keys =
        {
            new[] { "宿番号", "宿名", "写真", "住所", "アクセス", "チェックイン", "チェックアウト", "緯度", "経度", "じゃらんURL" },
            new[] { "宿番号", "宿名", "英語名", "写真", "住所", "電話番号", "チェックイン", "チェックアウト", "緯度", "経度", "じゃらんURL" },
            new[] { "宿番号", "宿名", "英語名", "写真", "住所", "緯度", "経度", "じゃらんURL" },
        };

        // Columns outside the facts table; an empty XPath marks a column JalanRecord sets itself.
        private static readonly IDictionary<string, string> _xpaths = new Dictionary<string, string>
        {
            { "宿番号", "" }, { "緯度", "" }, { "経度", "" }, { "じゃらんURL", "" },
            { "宿名", "//div[@id = \"yado_header\"]//h1" },
            { "英語名", "//div[@id = \"yado_header\"]//h2" },
            { "写真", "//div[@id = \"yado_main_photo\"]//img[@src]" },
        };

        /// <summary>
        /// Index into _keys, which must be 0, 1 or 2; Keys throws for any other value.
        /// </summary>
        private int _set;
        private IDictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// Every column of the set starts as an empty string, so reading one before RefreshDetails
        /// fills it gives empty rather than throwing.
        /// </summary>
        public JalanRecordKey(int set)
        {
            _set = set;
            foreach (string key in Keys)
            {
                _values[key] = string.Empty;
            }
        }

        public string[] Keys
        {
            get { return _keys[_set]; }
        }

        /// <summary>
        /// The other columns are rows of the facts table (shisetsu-table on Japanese pages,
        /// kaigai-info on overseas ones), whose text starts with the label in th.
        /// </summary>
        public string KeyXPath(string key)
        {
            if (_xpaths.ContainsKey(key))
                return _xpaths[key];

            // For example, key 住所 in set 1 gives //table[@class = "kaigai-info"]//tr[th = "住所"];
            // sets 1 and 2 share the overseas table.
            return string.Format("//table[@class = \"{0}\"]//tr[th = \"{1}\"]", _set == 0 ? "shisetsu-table" : "kaigai-info", key);
        }

        /// <summary>
        /// Reading a name outside the set throws KeyNotFoundException. Writing one adds it, but
        /// Data lists only the set's columns.
        /// </summary>
        public string this[string key]
        {
            get { return _values[key]; }
            set { _values[key] = value; }
        }
    }
}
