/*
 * Scrapes one hotel from a hotel site's search result and detail pages into a flat key/value
 * record. GetBrief reads the name and detail link from a search result node. RefreshDetails
 * fetches that link and fills private fields from element ids and classes. GetExtendedInfo then
 * copies those fields into _info columns and hands off to the base class. The static CurrentArea
 * chooses which language's feature and useful-info labels become columns and which stored name is
 * emitted, so it should match the page language when RefreshDetails runs and stay the same until
 * GetExtendedInfo.
 */
using System;
using System.Web;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using Velnefen.Search;
using Velnefen.Search.HtmlParser;
using Velnefen.Net;

namespace Velnefen.Search.Hotel
{
    /// <summary>
    /// Most fields start as empty strings rather than null, so a section missing from the page
    /// yields an empty column. The _area slots are the exception: they stay null until filled.
    /// </summary>
    class AgodaRecord : Record
    {
        private string _site = string.Empty;
        private string _map = string.Empty;
        /// <summary>
        /// _lon and _lat hold the whole regex match including the parameter name, e.g.
        /// "latitude=13.75", not just the number.
        /// </summary>
        private string _lon = string.Empty;
        private string _lat = string.Empty;
        /// <summary>
        /// Photo descriptions, read by index alongside the base class's _imageUri list when the
        /// record is written out.
        /// </summary>
        private List<string> _imageDesc = new List<string>();
        /// <summary>
        /// Maps each facility label as shown on the page to whether it is marked available.
        /// </summary>
        private IDictionary<string, bool> _feature = new Dictionary<string, bool>();
        /// <summary>
        /// Maps each useful-info label to its value, both trimmed of surrounding whitespace.
        /// </summary>
        private IDictionary<string, string> _usefulInfo = new Dictionary<string, string>();
        private string _continent = string.Empty;
        private string _country = string.Empty;
        /// <summary>
        /// Holds up to four breadcrumb levels below the country. Unused slots stay null and are
        /// skipped on output.
        /// </summary>
        private string[] _area = new string[4];
        /// <summary>
        /// After parsing this holds "0" through "5", in steps of one half (for example "2.5"),
        /// taken from the star button's class.
        /// </summary>
        private string _star_rank = string.Empty;
        private string _address = string.Empty;
        private string _number_of_rooms = string.Empty;
        private string _nearest_transport = string.Empty;
        private string _area_recommended = string.Empty;
        private string _distance_airport = string.Empty;
        private string _customer_comments = string.Empty;
        private string _attractions = string.Empty;
        private string _children = string.Empty;
        private string _infant = string.Empty;
        private string _policies = string.Empty;
        private string _extra_policies = string.Empty;

        /// <summary>
        /// Shared by every record. Changing it alters which labels and name key GetExtendedInfo
        /// uses, including for records parsed earlier under another language.
        /// </summary>
        public static Nation CurrentArea = Nation.Thailand;
        /// <summary>
        /// Facility labels per language. Each label becomes an output column whose value is looked
        /// up by exact text match against the facility paragraphs on the page, so a label that
        /// differs by any character reads as absent.
        /// </summary>
        public static IDictionary<Nation, List<string>> _featureList
            = new Dictionary<Nation, List<string>>()
            {
                {Nation.UnitedStates, new List<string>(){
                    "24hr room service", 
                    "airport transfer", 
                    "babysitting", 
                    "bar/pub", 
                    "bicycle rental", 
                    "business center", 
                    "casino", 
                    "coffee shop", 
                    "concierge", 
                    "disabled facilities", 
                    "elevator", 
                    "executive floor", 
                    "family room", 
                    "laundry service/dry cleaning", 
                    "meeting facilities", 
                    "nightclub", 
                    "pets allowed", 
                    "poolside bar", 
                    "restaurant", 
                    "room service", 
                    "safety deposit boxes", 
                    "salon", 
                    "shops", 
                    "shuttle service", 
                    "smoking area", 
                    "tours", 
                    "Wi-Fi in public areas", 
                    "fitness center", 
                    "games room", 
                    "garden", 
                    "golf course (on site)", 
                    "golf course (within 3 km)", 
                    "hot spring bath", 
                    "indoor pool", 
                    "jacuzzi", 
                    "kids club", 
                    "massage", 
                    "outdoor pool", 
                    "pool (kids)", 
                    "private beach", 
                    "sauna", 
                    "spa", 
                    "squash courts", 
                    "steamroom", 
                    "tennis courts", 
                    "water sports (motorized)", 
                    "water sports (non-motorized)", 
                    "Free LAN access", 
                    "car park", 
                    "valet parking"
                    }
                },
                 {Nation.Thailand, new List<string>()
                    {
                        "Wi-Fi ในพื้นที่สาธารณะ", 
                        "ไนท์คลับ", 
                        "คอฟฟี่ช็อป", 
                        "คาสิโน", 
                        "จักรยานให้เช่า", 
                        "จุดบริการทัวร์", 
                        "ตู้นิรภัย", 
                        "นำสัตว์เลี้ยงเข้าพักได้", 
                        "บริการซักรีด/ซักแห้ง", 
                        "บริการพี่เลี้ยงเด็ก", 
                        "บริการรถรับส่ง", 
                        "บริการรถรับ-ส่งถึงสนามบิน", 
                        "บาร์/ผับ", 
                        "บาร์ริมสระน้ำ", 
                        "พนักงานต้อนรับ", 
                        "พื้นที่สูบบุหรี่", 
                        "ร้านเสริมสวย", 
                        "ร้านค้า", 
                        "ร้านอาหาร", 
                        "รูมเซอร์วิส", 
                        "รูมเซอร์วิส 24 ชั่วโมง", 
                        "ลิฟท์", 
                        "ศูนย์ธุรกิจ", 
                        "ห้องแฟมิลี่รูม", 
                        "ห้องประชุม", 
                        "ห้องพักชั้นพิเศษ", 
                        "อำนวยความสะดวกคนพิการ", 
                        "กีฬาทางน้ำ", 
                        "กีฬาทางน้ำ (มีเครื่องยนต์)", 
                        "จาคุซซี", 
                        "ชายหาดส่วนตัว", 
                        "ซาวน่า", 
                        "บริการนวด", 
                        "สโมสรสำหรับเด็ก", 
                        "สนามเทนนิส", 
                        "สนามกอล์ฟ (ในระยะ 3 กม.)", 
                        "สนามกอล์ฟ (สถานที่เดียวกัน)", 
                        "สนามสควอช", 
                        "สปา", 
                        "สระว่ายน้ำ (สำหรับเด็ก)", 
                        "สระว่ายน้ำในร่ม", 
                        "สระว่ายน้ำกลางแจ้ง", 
                        "สวน", 
                        "ห้องเล่นเกม", 
                        "ห้องฟิตเนส", 
                        "ห้องอบไอน้ำ", 
                        "อ่างอาบน้ำร้อน", 
                        "ฟรี LAN และ WiFi", 
                        "ที่จอดรถ", 
                        "บริการนำรถไปจอด"
                    }
                }
            };

        /// <summary>
        /// Useful-info labels per language, matched exactly against the trimmed left-hand text of
        /// each useful-info row. A label that does not appear on the page gives an empty column.
        /// </summary>
        public static Dictionary<Nation, List<string>> _usefulInfoList=
            new Dictionary<Nation, List<string>>()
            {
                {Nation.UnitedStates, new List<string>(){
                    "Breakfast Charge (when not included in room rate)", 
                    "Check-Out", 
                    "Distance from City Center", 
                    "Distance to Airport", 
                    "Earliest Check-In", 
                    "Elevator", 
                    "Internet Usage Fee", 
                    "Non-Smoking Rooms / Floors", 
                    "Number of Bars", 
                    "Number of Floors", 
                    "Number of Restaurants", 
                    "Number of Rooms", 
                    "Parking Available", 
                    "Room Service (Yes, No, 24 Hrs)", 
                    "Room Voltage", 
                    "Time to Airport (Minutes)", 
                    "Year Hotel Built",
                    "Notice"
                    }
                },
                {Nation.Thailand, new List<string>()
                    {
                        "ค่าอาหารเช้า (เมื่อไม่รวมอยู่ในราคาห้องพัก)", 
                        "เช็คเอาท์", 
                        "ระยะห่างจากตัวเมือง", 
                        "ระยะห่างจากสนามบิน", 
                        "เช็คอินได้เร็วที่สุด", 
                        "ลิฟท์", 
                        "ห้อง/ชั้นปลอดบุหรี่", 
                        "จำนวนบาร์", 
                        "จำนวนชั้น", 
                        "จำนวนภัตตาคาร", 
                        "จำนวนห้อง", 
                        "มีที่จอดรถ", 
                        "ฝ่ายต้อนรับเปิดถึงเวลา", 
                        "รูมเซอร์วิส (มี, ไม่มี, 24 ชั่วโมง)", 
                        "แรงดันไฟฟ้าในห้องพัก", 
                        "ระยะเวลาเดินทางสู่สนามบิน (นาที)", 
                        "โรงแรมสร้างขึ้นในปี", 
                        "โรงแรมปรับปรุงครั้งล่าสุดเมื่อปี"
                    }
                }
            };
        /// <summary>
        /// Hotel name keyed by the language in CurrentArea at fetch time; GetExtendedInfo reads the
        /// entry for CurrentArea, empty if the area changed after the fetch or the name span was
        /// absent.
        /// </summary>
        private IDictionary<Nation, string> _nameDic = new Dictionary<Nation, string>();

        /// <summary>
        /// _site is the prefix that GetBrief puts in front of relative hrefs from search results.
        /// </summary>
        public AgodaRecord(ISearch engine) : base(engine) 
        {
            _site = "http://www.agoda.co.th";
        }

        public override bool GetBrief(HtmlNode node)
        {
            // The name comes from the alt text of the photo and the link from the anchor around
            // it. When the photo block is missing, both fields keep their previous values, and the
            // base class still receives the node.
            HtmlNode pic_node = node.SelectSingleNode(".//div[@id =\"divhotelpic\"]/a[@href]");
            if (pic_node != null)
            {
                HtmlNode img_node=pic_node.SelectSingleNode(".//img[@alt]");
                _name = HtmlDoc.Decode(img_node.Attributes["alt"].Value);
                _link = _site + HtmlDoc.Decode(pic_node.Attributes["href"].Value);
                // Drops the query string so the record links to the bare page; e.g.
                // "/hotel/a.html?cid=1" becomes the site root plus "/hotel/a.html". Links without
                // "?" are kept whole.
                if (_link.IndexOf("?") > 0) 
                {
                    _link = _link.Substring(0, _link.IndexOf("?"));
                }
                
            }
            return base.GetBrief(node);
        }

        /// <summary>
        /// Fetches the detail page and parses each section on its own, skipping any section whose
        /// container element is absent. Any exception, including a failed fetch, stops parsing at
        /// that point and falls back to base.RefreshDetails. Fields filled before the exception
        /// keep their values.
        /// </summary>
        public override bool RefreshDetails()
        {
            try
            {
                HtmlDocument doc = htmldoc.Get(_link, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                {
                    // A missing document is turned into an exception so it takes the same fallback
                    // path as a parse failure.
                    throw new Exception();
                }

                HtmlNode html = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                //求map link 分为求longitude, latitude
                HtmlNode map_node = html.SelectSingleNode(".//a[@id =\"ctl00_ctl00_MainContent_ContentMain_hotelheader1_lnkPopGoogleMap\"]");
                if (map_node != null)
                {
                    // The map href is prefixed with Engine.Site rather than _site, and the
                    // coordinates are then pulled from its query. A missing parameter leaves the
                    // matching field empty.
                    _map = base.Engine.Site + HtmlDoc.Decode(map_node.Attributes["href"].Value);
                    // For a query "...latitude=13.7&longitude=100.5" this match yields
                    // "latitude=13.7", because the character class stops at "&".
                    Regex regex = new Regex("latitude=[0-9\\.-]*");
                    Match m1 = regex.Match(_map);
                    if(m1.Success)
                    {
                        _lat = m1.Value;
                    }
                    regex = new Regex("longitude=[0-9\\.-]*");
                    Match m2=regex.Match(_map);
                    if (m2.Success)
                    {
                        _lon = m2.Value;
                    }
                }
                //拿image links
                HtmlNode imgcon_node = html.SelectSingleNode(".//table[@id =\"ctl00_ctl00_MainContent_ContentMain_HotelPhotos1_dtlPhoto\"]");
                if (imgcon_node != null)
                {
                    // Every td in the photo table is visited, and cells without an img that has a
                    // src attribute are skipped.
                    HtmlNodeCollection pics_table = imgcon_node.SelectNodes(".//td");
                    foreach (HtmlNode pics in pics_table)
                    {
                        HtmlNode img = pics.SelectSingleNode(".//img[@src]"); //img is in td tag.
                        if (img != null)
                        {
                            // The URL is read from data-original, not from src, even though the
                            // img is selected by its src attribute.
                            _imageUri.Add(img.Attributes["data-original"].Value);
                            // URLs and descriptions are paired by index when written out, so a
                            // photo with neither a title nor a strong tag gets an empty description.
                            if (!img.Attributes["title"].Value.Equals(""))
                            {
                                _imageDesc.Add(img.Attributes["title"].Value);
                            }
                            else
                            {//include both featured and non-featured searches. for non-featured the tag will be different. 
                                HtmlNode title_node=pics.SelectSingleNode(".//strong");
                                _imageDesc.Add(title_node != null ? HtmlDoc.Decode(title_node.InnerText) : string.Empty);
                            }
                        }
                    }
                }

                //搜feature
                HtmlNode feature_content_node=html.SelectSingleNode(".//div[@class = \"content_facility\"]");
                if(feature_content_node != null)
                {
                    // Searches the facility div only; black marks an available facility and gray an
                    // unavailable one. A repeated label keeps its last mark.
                    HtmlNodeCollection features = feature_content_node.SelectNodes(".//p[@class = \"black\"]|.//p[@class = \"gray\"]");
                    if (features != null)
                    {
                        foreach (HtmlNode feature in features)
                        {
                            _feature[feature.InnerText] = feature.Attributes["class"].Value.Equals("black");
                        }
                    }
                }


                
                //求description
                HtmlNode descript_node=html.SelectSingleNode(".//div[@id = \"ctl00_ctl00_MainContent_ContentMain_HotelInformation1_pnlDescription\"]");
                if(descript_node!=null)
                {
                    // The description is HTML-decoded here, while the policy texts below are
                    // stored as the parser returns them.
                    _description = HtmlDoc.Decode(descript_node.InnerText);
                }

                //求policies //String需被trim掉兩端空白
                HtmlNode policies_node = html.SelectSingleNode(".//div[@id = \"ctl00_ctl00_MainContent_ContentMain_HotelInformation1_pnlPolicies\"]");
                if (policies_node != null)
                {
                    //no need decode.
                    _policies = policies_node.SelectSingleNode("./text()").InnerText.Trim();

                    // Positional predicates take the first matching div as the infant rules and
                    // the second as the children rules. When only one such div exists, _children
                    // stays empty.
                    if (policies_node.SelectSingleNode(
                        ".//div[@class = \"overflow children_exbeds\"][1]")!=null)
                    {//python xpath()[0] syntax expression, xpath[1] in here
                        //no need decode.
                        _infant = policies_node.SelectSingleNode(
                        ".//div[@class = \"overflow children_exbeds\"][1]")
                        .InnerText.Trim();
                    }

                    if (policies_node.SelectSingleNode(
                        ".//div[@class = \"overflow children_exbeds\"][2]") != null)
                    {
                        //no need decode.
                        _children = policies_node.SelectSingleNode(
                        ".//div[@class = \"overflow children_exbeds\"][2]")
                        .InnerText.Trim();
                    }
                    // contains matches any class attribute that includes "exbeds_list" among other
                    // text, not only an exact class value.
                    HtmlNode extra = policies_node.SelectSingleNode(".//div[contains(@class ,\"exbeds_list\")]");
                    //no need decode.
                    _extra_policies = extra.InnerText.Trim();
                 }

                //求useful info
                HtmlNode useful_node = html.SelectSingleNode(".//div[@id = \"ctl00_ctl00_MainContent_ContentMain_HotelInformation1_pnlUsefulInfo\"]");
                if(useful_node!=null)
                {
                    HtmlNodeCollection pspacers = useful_node.SelectNodes(
                        ".//div[@class = \"pspacer\"]");
                    if (pspacers != null)
                    {
                        // Each pspacer row is one label/value pair: the useful_left div gives the
                        // key that _usefulInfoList is matched against, and the floatleft div gives
                        // the value. A label repeated on the page makes Add throw, which ends
                        // parsing through the catch below.
                        foreach (HtmlNode pspacer in pspacers)
                        {
                            //no need decode
                            _usefulInfo.Add(pspacer.SelectSingleNode(
                                "./div[@class = \"useful_left\"]").
                                InnerText.Trim(),
                                pspacer.SelectSingleNode(
                                "./div[@class = \"floatleft\"]").
                                InnerText.Trim());
                        }
                    }
                }

                //breadcrumb
                HtmlNode breadcrumb=html.SelectSingleNode(".//div[@id = \"ctl00_ctl00_breadCrumb_nav_breadcrumb\"]");
                if(breadcrumb!=null)
                {
                    HtmlNodeCollection links = breadcrumb.SelectNodes(".//a[@href]");
                    // Breadcrumb links are read by position: index 2 is taken as the continent,
                    // index 3 as the country, and any later links fill _area in order.
                    _continent = links[2].InnerText; 
                    _country = links[3].InnerText;

                    //do NOT break
                    int i = 0;
                    // Copies at most four levels. For example, seven links fill _area[0..2] from
                    // links 4..6 and leave _area[3] null.
                    for (int j = 4; j < links.Count && i < _area.Length; j++)
                    {
                        _area[i++]=links[j].InnerText;
                    }
                }

                //name
                HtmlNode name = html.SelectSingleNode(".//span[@id =\"ctl00_ctl00_MainContent_ContentMain_hotelheader1_lblHotelName\"]");
                if (name != null)
                {
                    // The name is stored under the current language so GetExtendedInfo can emit it
                    // as "Name" plus that nation. Add throws if this record already holds a name
                    // for the same language.
                    _nameDic.Add(AgodaRecord.CurrentArea, name.InnerText);
                }

                HtmlNode star_rank = html.SelectSingleNode(".//input[@id = \"ctl00_ctl00_MainContent_ContentMain_hotelheader1_btnHotelStar\"]");
                if (star_rank != null)
                {
                    this._star_rank = star_rank.Attributes["class"].Value;
                    // Half ratings are tested before whole ones because "hstars3_5" also contains
                    // "hstars3". For example, class "hstars3_5" gives "3.5", whereas testing
                    // "hstars3" first would give "3". A class that matches none of these gives
                    // "0".
                    if (_star_rank.Contains("hstars1_5")) { _star_rank = "1.5"; }
                    else if (_star_rank.Contains("hstars1")) { _star_rank = "1"; }
                    else if (_star_rank.Contains("hstars2_5")) { _star_rank = "2.5"; }
                    else if (_star_rank.Contains("hstars2")) { _star_rank = "2"; }
                    else if (_star_rank.Contains("hstars3_5")) { _star_rank = "3.5"; }
                    else if (_star_rank.Contains("hstars3")) { _star_rank = "3"; }
                    else if (_star_rank.Contains("hstars4_5")) { _star_rank = "4.5"; }
                    else if (_star_rank.Contains("hstars4")) { _star_rank = "4"; }
                    else if (_star_rank.Contains("hstars5")) { _star_rank = "5"; }
                    else                                      { _star_rank = "0"; }

                    //address
                    HtmlNode address = html.SelectSingleNode(
                        ".//p[@class = \"fontsmalli sblueboldunder\"]");
                    // This lookup sits inside the star-rank block, so the address is read only
                    // when the star input exists.
                    if (address != null)
                    {
                        string temp = HtmlDoc.Decode(address.InnerText);
                        // Keeps the text before the first "(". For example, "9 Main Rd (Old Town)"
                        // becomes "9 Main Rd ", which GetExtendedInfo trims later. With no "(" or
                        // with "(" at index 0, the whole text is kept.
                        _address = temp.Substring(0, temp.IndexOf("(") > 0 ? temp.IndexOf("(") : temp.Length);
                    }
                }

                //number of rooms
                HtmlNode number = html.SelectSingleNode(".//td[@id = \"ctl00_ctl00_MainContent_ContentMain_ThumbPhotos_rRooms\"]");
                if (number != null)
                {
                    // The room count is the trimmed text of the cell's last child node.
                    HtmlNode rooms = number.LastChild;
                    this._number_of_rooms = rooms.InnerText.Trim();
                }

                //get nearest_transport....etc.
                HtmlNode bullet_root = html.SelectSingleNode(".//div[@id = \"divHotelBulletDescription\"]");
                if (bullet_root != null)
                {
                    // bullet_root only gates these lookups. Each section is searched from the
                    // body, not from inside bullet_root.
                    HtmlNode near = html.SelectSingleNode(".//div[@id = \"ctl00_ctl00_MainContent_ContentMain_BulletHotelDescription_pnlNearestTransport\"]");
                    if (near != null)
                    {
                        foreach(var p in near.SelectNodes(".//p[@class]"))
                        {
                            // Paragraphs are decoded, trimmed and joined with no separator, so "A
                            // " and " B" give "AB". The area, airport, comment and attraction
                            // sections below build their fields the same way.
                            _nearest_transport += HtmlDoc.Decode(p.InnerText).Trim();
                        }
                    }


                    HtmlNode area = html.SelectSingleNode(".//div[@id = \"ctl00_ctl00_MainContent_ContentMain_BulletHotelDescription_pnlAreaRecommended\"]");
                    if (area != null)
                    {
                        foreach (var p in area.SelectNodes(".//p[@class]"))
                        {
                            _area_recommended += HtmlDoc.Decode(p.InnerText).Trim();
                        }
                    }

                    HtmlNode distanceairport = html.SelectSingleNode(".//div[@id = \"ctl00_ctl00_MainContent_ContentMain_BulletHotelDescription_pnlDistanceToAirport\"]");
                    if (distanceairport != null)
                    {
                        foreach (var p in distanceairport.SelectNodes(".//p[@class]"))
                        {
                            _distance_airport += HtmlDoc.Decode(p.InnerText).Trim();
                        }
                    }

                    HtmlNode customercomments = html.SelectSingleNode(".//div[@id = \"ctl00_ctl00_MainContent_ContentMain_BulletHotelDescription_pnlCustomerComments\"]");
                    if (customercomments != null)
                    {
                        foreach (var p in customercomments.SelectNodes(".//p[@class]"))
                        {
                            _customer_comments += HtmlDoc.Decode(p.InnerText).Trim();
                        }
                    }

                    HtmlNode top = html.SelectSingleNode(".//div[@id = \"ctl00_ctl00_MainContent_ContentMain_BulletHotelDescription_pnlTopAttractions\"]");
                    if (top != null)
                    {
                        foreach (var p in top.SelectNodes(".//p[@class]"))
                        {
                            _attractions += HtmlDoc.Decode(p.InnerText).Trim();
                        }
                    }
                }
            }

            catch (Exception)
            {
                // The base implementation runs on any failure, and its return value is not used.
                base.RefreshDetails();
            }
            // Reports success whether or not parsing or the fallback worked.
            return true;
        }

        public override bool GetExtendedInfo(out IDictionary<string, string> reference)
        {
            // Writes the fixed columns first, then up to 50 photo pairs, then one column per
            // feature label and one per useful-info label of CurrentArea. The base class then
            // completes the dictionary and returns it through reference.
            _info["URL"] = _link;
            _info["Name"] = _name;
            // The column name joins "Name" with the enum's text, e.g. "NameThailand". The value is
            // empty when no name was stored for the current language.
            _info["Name" + AgodaRecord.CurrentArea] = this._nameDic.ContainsKey(CurrentArea) ? this._nameDic[CurrentArea] : string.Empty;
            _info["continent"] = _continent;
            _info["country"] = _country;
            for (int i = 0; i < _area.Length; i++)
            {
                // Null slots, left when the breadcrumb had fewer than four levels below the
                // country, are skipped, so those area_N keys are not written by this call.
                if (_area[i] != null)
                {
                    _info["area_" + (i + 1)] = _area[i];
                }
            }
            _info["star_rank"] = _star_rank;
            _info["address"] = _address.Trim();
            _info["longitude"] = _lon;
            _info["latitude"] = _lat;
            _info["number_of_rooms"] = _number_of_rooms;
            _info["nearest_transport"] = _nearest_transport;
            _info["area_recommended"] = _area_recommended;
            _info["distance_airport"] = _distance_airport;
            _info["customer_comments"] = _customer_comments;
            _info["attractions "] = _attractions;

            // Photos beyond 50 are dropped. With 3 photos the columns run photo1_url and
            // photo1_description through photo3_url and photo3_description. _imageDesc is indexed
            // with the same i as _imageUri.
            for (int i = 0; i < Math.Min(_imageUri.Count, 50); i++)
            {
                string photUrl = string.Format("photo{0}_url", (i + 1));
                string photDesc = string.Format("photo{0}_description", (i + 1));
                _info[photUrl] = this._imageUri[i];
                _info[photDesc] = this._imageDesc[i];
            }
            // Every label of the current language becomes a column, even if the page never showed
            // it.
            foreach (var item in _featureList[CurrentArea])
            {
                _info[item] = _getFeature(item);
            }
            _info["description"] = this._description;
            _info["policies"] = this._policies;
            _info["infant"] = this._infant;
            _info["children"] = this._children;
            _info["extra_policies"] = this._extra_policies;

            foreach (var item in _usefulInfoList[CurrentArea])
            {
                // Missing labels map to an empty string, so every configured useful-info column is
                // present.
                _info[item] = _getUsefulInfo(item);
            }

            return base.GetExtendedInfo(out reference);
        }

        private string _getUsefulInfo(string key)
        {
            if (!_usefulInfo.ContainsKey(key))
            {
                return "";
            }
            return _usefulInfo[key];
        }

        /// <summary>
        /// An absent label gives "FALSE", while a present one gives bool.ToString, which is "True"
        /// or "False". Callers that compare case-sensitively therefore see three distinct values.
        /// </summary>
        private string _getFeature(string key)
        {
            if (!_feature.ContainsKey(key))
            {
                return "FALSE";
            }
            return _feature[key].ToString();
        }
    }
}
