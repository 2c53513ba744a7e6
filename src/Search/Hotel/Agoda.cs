/*
 * Collects hotel listings from the site in two stages that share one cookie-carrying HtmlDoc.
 * LoadCategory reads the world page into a tree of continents (L0) and countries (L1). For each
 * country, _LoadSubCategory posts the site's search form and adds areas (L2), each storing the
 * HTML its own postback returned. Scrap then parses that stored HTML through _GetResult and
 * _GetResultNum and turns each hotel item into an AgodaRecord, so listing results needs no new
 * request. The column header built in the constructor depends on AgodaRecord.CurrentArea, and the
 * parallel loops lock the lists they share before appending.
 */
using System;
using System.Collections.Generic;
using Velnefen.Net;
using System.Threading.Tasks;
using Velnefen.Search.HtmlParser;

namespace Velnefen.Search.Hotel {
    public class Agoda : Search {

        /// <summary>
        /// Runs once, before the first instance is built or any static member is used, so the
        /// UserAgent flag is set before any request.
        /// </summary>
        static Agoda() {
            UserAgent.FixedAgent = true;
        }
        public Agoda() {
            Site = "http://www.agoda.com";
            Xml = "agoda.xml";
            MaxDegreeOfParallelism = 16;
            // Each instance gets its own cookie container, used by every Get and Post it makes, so
            // the search post and the area postbacks that follow it go out with the same cookies.
            htmldoc = new HtmlDoc(Site, new System.Net.CookieContainer());
            // Header order is output column order: 18 fixed columns come first, including a second
            // name column whose title ends with the current area value.
            _header.AddRange(new string[] { "continent", "country", "area_1", "area_2", "area_3", "area_4", 
            "Name",  "Name" + AgodaRecord.CurrentArea, "star_rank", "address", "longitude", "latitude",
            "number_of_rooms", "nearest_transport", "area_recommended", "distance_airport", "customer_comments", "attractions " });
            // Photos
            for (int idx = 0; idx < 50; idx++) {
                // Each photo adds a URL column and then a description column, so idx 0 gives
                // photo1_url and photo1_description, and 50 photos give 100 columns.
                string url = String.Format("photo{0}_url", idx + 1);
                string description = String.Format("photo{0}_description", idx + 1);
                _header.Add(url);
                _header.Add(description);
            }
            // The feature columns come from the list for AgodaRecord.CurrentArea, so changing that
            // value before construction changes the header.
            foreach (String one in AgodaRecord._featureList[AgodaRecord.CurrentArea])
                _header.Add(one);


            _header.AddRange(new string[] { "description", "policies", "infant", "children", "extra_policies" });

            // A useful-info name that is already in the header is skipped, so it keeps its earlier
            // position and appears only once.
            foreach (String one in AgodaRecord._usefulInfoList[AgodaRecord.CurrentArea])
                if (!_header.Contains(one))
                    _header.Add(one);

            // URL is added last, so it is always the final column.
            _header.Add("URL");
        }

        /// <summary>
        /// Copies another search's main categories and then its sub categories into _Category as
        /// two arrays, in that order; the header comes from the parameterless constructor.
        /// </summary>
        public Agoda(Search search)
            : this() {
            List<SiteCategory> list = new List<SiteCategory>();
            foreach (SiteCategory item in search.MainCategories) {
                list.Add(item);
            }
            _Category.Add(list.ToArray());
            list = new List<SiteCategory>();
            foreach (SiteCategory item in search.SubCategories) {
                list.Add(item);
            }
            _Category.Add(list.ToArray());
        }

        public Agoda(SiteCategory category)
            : this() {
            // Only traces the category's url, with the site as the trace category; no category is
            // stored.
            System.Diagnostics.Trace.WriteLine(category["url"], this.Site);
        }

        /// <summary>
        /// Reads world.html: each continent heading (p) pairs by position with the content div that
        /// follows it, so the tree is built only when both counts match. Any error leaves a partial
        /// or empty list, which is still stored but is not exported and is reported as failure, as
        /// is an empty tree.
        /// </summary>
        public override bool LoadCategory() {
            List<SiteCategory> list = new List<SiteCategory>();
            bool success = false;
            try {
                String url = Site + @"/world.html";
                // This local document hides the HtmlDoc field, which is why the field is reached
                // through base.
                HtmlDocument htmldoc = base.htmldoc.Get(url, "UTF-8");

                // Throwing sends control to the catch with success still false, so an unreadable
                // page ends up as an empty, unexported tree.
                if (htmldoc == null || htmldoc.DocumentNode == null)
                    throw new Exception();

                HtmlNode body = htmldoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                // Without the accordion div, nothing is parsed and success stays false.
                HtmlNode divnode = body.SelectSingleNode(".//div[@id =\"accordionContinent\"]");
                if (divnode != null) {
                    // foreach c
                    HtmlNodeCollection clst = divnode.SelectNodes("./p");
                    // foreach content
                    HtmlNodeCollection plst = divnode.SelectNodes("./div");

                    if (clst.Count == plst.Count) {
                        foreach (HtmlNode cone in clst) {
                            // The heading's position selects the content div at the same position,
                            // which is what the count check above protects.
                            int idx = clst.IndexOf(cone);

                            SiteCategory cat = new SiteCategory(_CategoryNodeDoc, "L0");
                            cat["name"] = HtmlDoc.Decode(cone.InnerText.Trim());

                            HtmlNodeCollection ulist = plst[idx].SelectNodes(".//li[@class = \"sprite\"]");
                            ParallelOptions option = new ParallelOptions() { MaxDegreeOfParallelism = MaxDegreeOfParallelism };
                            // The countries of one continent are handled in parallel, and each one
                            // makes its own search post and postbacks, up to
                            // MaxDegreeOfParallelism at a time.
                            Parallel.ForEach(ulist, option, li => {
                                HtmlNode pone = li.SelectSingleNode("./a[@href]");
                                if (pone != null) {
                                    SiteCategory pcat = new SiteCategory(_CategoryNodeDoc, "L1");
                                    pcat["name"] = HtmlDoc.Decode(pone.InnerText.Trim());
                                    pcat["url"] = Site + HtmlDoc.Decode(pone.Attributes["href"].Value);

                                    List<SiteCategory> children = _LoadSubCategory(pcat, 2);
                                    // Areas are sorted by name before being attached, so within
                                    // each country they are in alphabetical order.
                                    children.Sort(CompareByCategoryName);

                                    foreach (SiteCategory one in children)
                                        pcat.AppendChild(one);


                                    // Several country tasks append to the same continent node,
                                    // hence the lock; country order under a continent follows
                                    // completion order, not name.
                                    lock (cat) {
                                        cat.AppendChild(pcat);
                                    }
                                }
                            });
                            // Parallel.ForEach returns only after every country is done, so the
                            // continent is complete when it is added.
                            list.Add(cat);
                            // Progress counts finished continents: with 6 headings, the third one
                            // reports 50.
                            ProgressChanged((100.0 * list.Count) / clst.Count);
                        }
                    }
                }
                // One continent is enough for success, even if its countries produced no areas.
                success = list.Count > 0;
            }
            catch (Exception) {
            }

            // The list is sorted and stored even after a failure, so _Category always receives
            // this array.
            list.Sort(CompareByCategoryName);
            _Category.Add(list.ToArray());


            // The tree is exported to XML only when the agoda.com setting reads "True" and the
            // world page was read.
            if (success && _setting["agoda.com", "Xml"].Equals("True"))
                CategoryExportXml(Xml);
            return success;
        }

        /// <summary>
        /// Posts the site's search form with the country name to list its areas as L2 categories,
        /// each holding the answer to its own postback. Failures are swallowed and give an empty
        /// list.
        /// </summary>
        private List<SiteCategory> _LoadSubCategory(SiteCategory cat, int level = 0) {
            List<SiteCategory> list = new List<SiteCategory>();
            try {
                String url = cat["url"];

                // Check-in is tomorrow and check-out is TimeRange (2) nights later; AddDays
                // handles month and year rollover, so the check-out day may be smaller than the
                // check-in day.
                DateTime today = DateTime.Today;
                DateTime tomorrow = today.AddDays(1);
                int TimeRange = 2;
                DateTime departure = tomorrow.AddDays(TimeRange);

                // The form fields are sent URL-encoded (%24 is '$', %2F is '/', %2C is ','), and
                // the view state is empty because this is the first post for this country.
                string payload = String.Empty;
                payload += "ctl00_ctl00_scriptmanager1_HiddenField=";
                payload += "&__EVENTTARGET=";
                payload += "&__EVENTARGUMENT=";
                payload += "&__VIEWSTATE=";
                payload += String.Format("&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24arrivaldate={0}%2F{1}%2F{2}", tomorrow.Month, tomorrow.Day, tomorrow.Year);
                payload += String.Format("&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24departdate={0}%2F{1}%2F{2}", departure.Month, departure.Day, departure.Year);
                payload += "&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24controlmode=1";
                payload += "&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24jsRooms=0";
                payload += "&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24jsAdults=0";
                payload += "&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24jsChildren=0";
                payload += "&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24SearchHotel=no";
                payload += "&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24ErrorCharLengthMessage=Please+enter+at+least+the+first+two+letters+of+the+name+you+are+looking+for.";
                payload += "&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24TextError=Please+enter+the+name+of+a+Country%2C+City%2C+Airport%2C+Area%2C+Landmark+or+Hotel+to+proceed.";
                payload += "&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24TextSearch1%24tmptextDefault=Country+City+Airport+Area+Landmark";
                // The country's name fills the search text box, and the site's answer decides
                // which areas are listed.
                payload += "&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24TextSearch1%24txtSearch=" + cat["name"];
                payload += String.Format("&ddlCheckInDay={0}", tomorrow.Day);
                payload += String.Format("&ddlCheckInMonthYear={0}%2C{1}", tomorrow.Month, tomorrow.Year);
                payload += "&datepickerarrival=";
                payload += String.Format("&ddlCheckOutDay={0}", departure.Day);
                payload += String.Format("&ddlCheckOutMonthYear={0}%2C{1}", departure.Month, departure.Year);
                payload += String.Format("&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24ddlNights={0}", TimeRange);
                payload += "&datepickerdepart=";
                payload += "&ctl00%24ctl00%24MainContent%24area_promo%24HomeSearchBox1%24SearchButton=Check+rates%21";
                payload += "&ctl00%24ctl00%24MainContent%24ContentMain%24ccSpecialOffer%24ctl00%24txtEmail=Email+address";

                // url is passed by ref, so Post4Html can replace it; the area urls and postbacks
                // below use whatever value it leaves.
                HtmlDocument htmldoc = base.htmldoc.Post4Html(ref url, url, payload, "UTF-8");

                if (htmldoc == null || htmldoc.DocumentNode == null)
                    throw new Exception();

                HtmlNode body = htmldoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                // The view state from this answer is encoded once and then sent back with every
                // area postback below.
                HtmlNode viewstatenode = body.SelectSingleNode(".//input[@id =\"__VIEWSTATE\"]");
                string viewstate = String.Empty;
                if (viewstatenode != null)
                    viewstate = HtmlDoc.Encode(viewstatenode.Attributes["value"].Value);


                HtmlNodeCollection results = body.SelectNodes(".//div[contains(@id,\"ContentMain_rptSearchResult\") and contains(@id,\"pnlaResult\")]");
                if (results != null && results.Count > 0) {
                    foreach (HtmlNode node in results) {
                        HtmlNode atag = node.SelectSingleNode(".//a[@id and @href]");
                        HtmlNode countspan = node.SelectSingleNode(".//*[contains(@id ,\"lnkResult\")]");
                        if (atag != null && countspan != null) {
                            HtmlNode fontmedium = atag.SelectSingleNode(".//span[@class = \"fontmediumb\"]");
                            HtmlNode fontxlarge = atag.SelectSingleNode(".//span[@class = \"fontxlargeb\"]");
                            // A result becomes an area only if both spans exist, the count span
                            // has text, and the name ends with the country's name; results for
                            // other places are dropped.
                            if (fontmedium != null &&
                                fontxlarge != null &&
                                !fontxlarge.InnerText.Equals(System.String.Empty) &&
                                fontmedium.InnerText.EndsWith(cat["name"])) {
                                SiteCategory area = new SiteCategory(_CategoryNodeDoc, "L2");
                                area["name"] = fontmedium.InnerText.Trim();
                                area["url"] = HtmlDoc.Decode(url);
                                area["count"] = fontxlarge.InnerText.Trim();
                                // The postback target is the text between the first two single
                                // quotes of the href, so an href of
                                // javascript:__doPostBack('ctl00$a','') gives ctl00$a.
                                string target = HtmlDoc.Decode(atag.Attributes["href"].Value).Split('\'')[1];
                                // One extra POST is made per area, one after another within the
                                // country task, and the whole returned page is kept as a string
                                // for _GetResultNum; if a request fails here, the areas already
                                // added are still returned.
                                area["document"] = base.htmldoc.GetByPost(url, url, "__EVENTTARGET=" + HtmlDoc.Encode(target) + "&__EVENTARGUMENT=&__VIEWSTATE=" + viewstate, "UTF-8").DocumentNode.OuterHtml;
                                list.Add(area);
                            }
                        }
                    }
                }


            }
            catch (Exception) {
            }
            return list;
        }

        public override List<Record> Scrap(SiteCategory category) {
            // A single category is wrapped in a list so it goes through the same parallel path as
            // several pages would.
            List<SiteCategory> list = new List<SiteCategory>() { category };
            return _GetResult(list);
        }

        private SiteCategory _GetNextPageUrl(SiteCategory page) {
            string value = String.Empty;
            String url = page["url"];

            SiteCategory next = new SiteCategory(_CategoryNodeDoc, "L0");
            return next;
        }

        private List<Record> _GetResult(List<SiteCategory> pages) {
            List<Record> _list = new List<Record>();
            // The page loop and the nested item loop each have their own limit, so more than
            // MaxDegreeOfParallelism records can be processed at once.
            ParallelOptions option = new ParallelOptions() { MaxDegreeOfParallelism = MaxDegreeOfParallelism };
            Parallel.ForEach(pages, option, page => {
                int count;
                List<HtmlNode> _nodes = _GetResultNum(page, out count);
                if (_nodes.Count > 0) {

                    Parallel.ForEach(_nodes, new ParallelOptions() { MaxDegreeOfParallelism = MaxDegreeOfParallelism }, node => {
                        using (AgodaRecord _record = new AgodaRecord(this)) {
                            // Only items whose brief parses are kept; RefreshDetails' result is
                            // not checked, so a record whose detail page failed is still added and
                            // reported.
                            if (_record.GetBrief(node)) {
                                _record.RefreshDetails();
                                lock (_list) {
                                    _list.Add(_record);
                                }
                                // A progress event is raised for each added record, carrying that
                                // record.
                                ProgressChanged(new SearchEventArgs() { Product = _record });
                            }
                        }
                    });
                }
            });
            // Records are listed in completion order, not page order.
            return _list;
        }

        /// <summary>
        /// Parses the page's stored "document" HTML (the answer to the area's postback, kept by
        /// _LoadSubCategory) instead of downloading. When no result items
        /// exist, AddRange throws and the empty list is returned; count is always 0.
        /// </summary>
        private List<HtmlNode> _GetResultNum(SiteCategory page, out int count) {
            count = 0;
            String url = page["url"];
            List<HtmlNode> lst = new List<HtmlNode>();

            try {
                HtmlDocument htmldoc;

                htmldoc = new HtmlDocument();
                // The HTML parsed here is the postback answer stored on the area, so the site is
                // not contacted again.
                htmldoc.LoadHtml(page["document"]);

                if (htmldoc == null || htmldoc.DocumentNode == null)
                    throw new Exception();

                HtmlNode body = htmldoc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                HtmlNodeCollection nodes = body.SelectNodes(".//div[@id = \"hotel_result_item\"]");
                lst.AddRange(nodes);
                // The trace uses the number of items as its category and the page url as the
                // message.
                System.Diagnostics.Trace.WriteLine(url, String.Format("cnt:{0}", nodes.Count));
            }
            catch (Exception) {
            }
            return lst;
        }
    }
}
