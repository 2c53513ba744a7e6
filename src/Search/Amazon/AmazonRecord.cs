/*
 * Scrapes one Amazon product page and its offer-list pages into a record: name, price, shipping,
 * weight, images, description and stock come from the product page, and each merchant offer
 * becomes an AmazonShop added to the record. RefreshDetails, or the parameterless StockShopInfo,
 * fetches the page through htmldoc and steps past an age-check page when one is found. It then
 * runs the Get* scrapers on the body and follows the new and used offer-list links from
 * GetStockShopUri into the string overload of StockShopInfo, which walks each page and its "next"
 * link. UpdateSummary and UpdateSummaryInStock then fold the gathered shops into _summary counts,
 * lowest prices and used condition. Per-Nation tables choose the label texts matched on each site,
 * and a static semaphore shared by all instances caps concurrent offer-page downloads at four.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Velnefen.Net;
using Velnefen.Search.HtmlParser;
using Json;
using System.Web;

namespace Velnefen.Search.Amazon
{
    /// <summary>
    /// One product on the Amazon site of one Nation; most scrapers below swallow their own
    /// exceptions, so a page part that is missing leaves the matching field as it was rather than
    /// failing the whole refresh.
    /// </summary>
    public class AmazonRecord : Record
    {

        /// <summary>
        /// Associate tag per site; an empty entry means the ASIN constructor builds no "tag="
        /// fragment for that site. The table is read with the record's area without a ContainsKey
        /// check, so a Nation missing here throws KeyNotFoundException in that constructor. It is
        /// public, static and mutable, so a change affects every record created afterwards.
        /// </summary>
        public static IDictionary<Nation, string> AssociateTag = new Dictionary<Nation, string>
        {
            // 以下のサイトへurlを置く場合は、下記のコードに、コントリビュータのアフィリエイトIDを挿入してください。
            {Nation.Japan, "YOUR-ASSOCIATE-TAG-JP"},
            {Nation.UnitedStates, ""},
            {Nation.Brazil, ""},
            {Nation.Canada, "YOUR-ASSOCIATE-TAG-CA"},
            {Nation.France, "YOUR-ASSOCIATE-TAG-FR"},
            {Nation.China, "YOUR-ASSOCIATE-TAG-CN"},
            {Nation.Germany, "YOUR-ASSOCIATE-TAG-DE"},
            {Nation.Italy, "YOUR-ASSOCIATE-TAG-IT"},
            {Nation.Spain, "YOUR-ASSOCIATE-TAG-ES"},
            {Nation.UnitedKingdom, "YOUR-ASSOCIATE-TAG-UK"},
            {Nation.India, ""},
        };

        /// <summary>
        /// When true, each offer-page download keeps its semaphore slot for an extra 500 ms before
        /// releasing it, which slows the request rate of all records together, since the slots are
        /// shared.
        /// </summary>
        public static bool ShoplistWaitFlag = false;

        /// <summary>
        /// Four slots shared by every instance; only the download in StockShopInfo(string, string)
        /// runs inside it, while parsing of the fetched page happens after Release.
        /// </summary>
        private static Semaphore _StockShopInfoLock = new Semaphore(4, 4);



        /// <summary>
        /// Set by GetStockShopUri when its offer count for the used level is nonzero.
        /// </summary>
        private bool _usedExist = false;
        /// <summary>
        /// Set by GetStockShopUri when its offer count for the new level is nonzero; while true,
        /// UsedOnly reports false.
        /// </summary>
        private bool _newExist = false;


        /// <summary>
        /// Returns the code that follows "/gp/product/" in the absolute URI, or an empty string
        /// when that segment is absent (for example a "/dp/" URL). The character class takes only
        /// uppercase letters and digits, so "/gp/product/B001QI66S2?ref=x" yields "B001QI66S2",
        /// while "/gp/product/b001" still matches with zero characters and yields an empty string.
        /// </summary>
        public static string GetAsinFromUrl(Uri uri)
        {

            // get ASIN from uri (Product URI case)
            string asin = string.Empty;
            //  http://www.amazon.co.jp/gp/product/B001QI66S2   <-- this case, return B001QI66S2

            Regex regex = new Regex(@"/gp/product/[A-Z0-9]*");
            Match match = regex.Match(uri.AbsoluteUri);
            if (match.Success)
            {
                // The match always starts with the prefix, so removing it leaves just the code.
                return match.Value.Replace("/gp/product/", "");
            }

            return asin; 
        }




        /// <summary>
        /// "Prime" when the search-result node carried the Prime sprite, otherwise empty; only the
        /// HtmlNode constructor sets it.
        /// </summary>
        private string _ServiceType = string.Empty;



        /// <summary>
        /// Root of the constructor chain: fixes the site area and takes the page encoding used by
        /// every later fetch from the engine.
        /// </summary>
        public AmazonRecord(ISearch engine, Nation area) : base(engine)
        {
            _area = area;
            _encode = Engine.Encoding;
        }

        // Create product page
        public AmazonRecord(ISearch engine, string asin, Nation area, string url) : this(engine, url, area)
        {
            _id[Code.ASIN] = asin;
            if (!AssociateTag[_area].Equals(string.Empty))
            {
                _associateTag = "tag=" + AssociateTag[_area];
            }
        }

        /// <summary>
        /// Adds the department name that GetExtendedInfo reports under "Department"; an omitted
        /// category leaves it as an empty string.
        /// </summary>
        public AmazonRecord(ISearch engine, string asin, Nation area, string url, string category = "") : this(engine, asin, area, url)
        {
            _category = category;
        }

        /// <summary>
        /// Builds a record from one search-result node: its "name" attribute is taken as the ASIN
        /// and the href of the link inside the "image imageContainer" div, HTML-decoded, as the
        /// product URL. Both must exist, because the chained arguments dereference them without
        /// null checks and would throw before this body runs.
        /// </summary>
        public AmazonRecord(ISearch engine, Nation area, HtmlNode node, string category = "") 
            : this(engine, node.Attributes["name"].Value, area, 
                   HtmlDoc.Decode(node.SelectSingleNode("./div[@class = \"image imageContainer\"]/a[@href]").Attributes["href"].Value),
                   category)
        {
            _ServiceType = node.SelectSingleNode(".//span[@class = \"srSprite sprPrime\"]") != null ? "Prime" : "";
        }

        public AmazonRecord(ISearch engine, string uri, Nation area) : this(engine, area)
        {

            _area = area;
            _encode = Engine.Encoding;
            if (uri.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                _link = uri;
            }
            else
            {
                _link = engine.Site + uri;
            }

            // Drops the query string so the stored link is the bare product path; for example Site
            // + "/gp/product/B0X?ref=sr_1" becomes Site + "/gp/product/B0X".
            if (_link.IndexOf("?") > 0)
            {
                _link = _link.Substring(0, _link.IndexOf("?"));
            }

        }

        /// <summary>
        /// Fills _info with department, ASIN and URL and hands back _info itself rather than a new
        /// dictionary, so the caller and the record share the same object; it always returns true.
        /// </summary>
        public override bool GetExtendedInfo(out IDictionary<string, string> reference)
        {
            _info["Department"] = _category;
            _info["ASIN"] = ID[Code.ASIN];
            _info["URL"] = AssociatedUri;

            reference = _info;
            return true;
        }

        /// <summary>
        /// An anchor node supplies the display name from its decoded text before the base class
        /// handles the node.
        /// </summary>
        public override bool GetBrief(HtmlNode node)
        {

            if (node.Name.Equals("a"))
            {
                _name = HtmlDoc.Decode(node.InnerText);
            }


            return base.GetBrief(node);
        }

        /// <summary>
        /// Default refresh also gathers the new and used offer lists and rebuilds the summary.
        /// </summary>
        public override bool RefreshDetails()
        {
            return RefreshDetails(false);
        }

        /// <summary>
        /// Returns true whether or not the page could be read; a failure inside the try instead
        /// clears _link, which is how a caller can tell the refresh did not work. The local copy of
        /// the link is passed by ref, so htmldoc may rewrite it without touching _link.
        /// </summary>
        public bool RefreshDetails(bool NotNeedShopSummary)
        {
            string link = _link;

            // This fetch sits outside the try, so an exception thrown by Get itself reaches the
            // caller instead of clearing _link.
            var doc = htmldoc.Get(ref link, _encode);
            try
            {
                // Throwing here routes a missing document into the same catch that clears _link.
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }

                var body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                string YesLink;
                // An age-check page is replaced by the page behind its "yes" link; when no such
                // link was found the warning page body is scraped as is.
                if (ChkAdultLink(body, out YesLink))
                {
                    if (YesLink != null)
                    {
                        doc = htmldoc.Get(ref YesLink, _encode);
                        if (doc == null || doc.DocumentNode == null)
                        {
                            throw new Exception();
                        }
                        body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                    }
                }

                // GetPrice must run before UpdateSummary, because UpdateSummary seeds the lowest
                // new price with the scraped product price.
                GetName(body);
                GetPrice(body);
                GetShipping(body);
                GetWeight(body);
                GetMainImage(body);
                GetDescription(body);
                GetStock(body);

                if (!NotNeedShopSummary)
                {
                    // Level 1 asks for the new-offer list and level 2 for the used one; when no
                    // link applies GetStockShopUri returns Engine.Site, which the string overload
                    // ignores.
                    StockShopInfo(this.GetStockShopUri(body, 1));
                    StockShopInfo(this.GetStockShopUri(body, 2));

                    // Runs only after both offer lists are in, so the new and used counts include
                    // every shop gathered above.
                    this.UpdateSummary();
                }

            }
            catch (Exception)
            {
                _link = string.Empty;
            }

            return true;

        }

        /// <summary>
        /// Refreshes only the offer lists: same fetch and age-check steps as RefreshDetails, but
        /// without the field scrapers or the summary update, and with newOnly skipping the used
        /// list. Here the fetch is inside the try, so any failure, including one from Get, clears
        /// _link; the method always returns true.
        /// </summary>
        public bool StockShopInfo(bool newOnly = false)
        {
            string link = _link;

            try
            {
                var doc = htmldoc.Get(ref link, _encode);
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }

                var body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                if (body == null)
                {
                    // Falls back to any body element when the strict html/body path finds nothing.
                    body = doc.DocumentNode.SelectSingleNode("//body");
                }

                string YesLink;
                if (ChkAdultLink(body, out YesLink))
                {
                    if (YesLink != null)
                    {
                        doc = htmldoc.Get(ref YesLink, _encode);
                        if (doc == null || doc.DocumentNode == null)
                        {
                            throw new Exception();
                        }
                        body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                    }
                }


                StockShopInfo(this.GetStockShopUri(body, 1));
                if (!newOnly)
                {
                    StockShopInfo(this.GetStockShopUri(body, 2));
                }


            }
            catch (Exception)
            {
                _link = string.Empty;
            }

            return true;
        }

        /// <summary>
        /// Reads one offer-list page and adds each offer as an AmazonShop, then follows the page's
        /// "next" link recursively, one call per page, until a page has no such link. Engine.Site
        /// alone means GetStockShopUri found no link, so nothing is fetched.
        /// </summary>
        public override void StockShopInfo(string uri, string referer = "")
        {
            if (uri.Equals(Engine.Site))
            {
                return;
            }

            base.StockShopInfo(uri, "");

            // With no referer given, the product page link is sent as the referer.
            if (referer.Equals(""))
            {
                referer = _link;
            }

            // Only the download runs while the slot is held, so at most four pages are being
            // fetched at once across all records.
            _StockShopInfoLock.WaitOne();
            var doc = htmldoc.GetAutoEncodingOff(uri, _encode, referer);
            if (ShoplistWaitFlag)
            {
                Thread.Sleep(500);
            }
            _StockShopInfoLock.Release();

            try
            {
                // An empty or missing page adds no shops and follows no further pages.
                if (doc == null || doc.DocumentNode == null || doc.DocumentNode.InnerHtml == string.Empty)
                {
                    return;
                }

                var body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

                // A page with no such section makes the loop throw into the empty catch below, so
                // its next-page link is not followed either.
                HtmlNodeCollection sections = body.SelectNodes(".//div[@class = \"a-section a-spacing-double-large\"]");
                foreach (HtmlNode section in sections)
                {
                    // Prefers the header div with medium and top-medium spacing and falls back to
                    // the one with small spacing; the header is used only to detect featured
                    // offers.
                    HtmlNode header = section.SelectSingleNode(".//div[@class = \"a-section a-spacing-medium a-spacing-top-medium\"]") != null ?
                        section.SelectSingleNode(".//div[@class = \"a-section a-spacing-medium a-spacing-top-medium\"]") : section.SelectSingleNode(".//div[@class = \"a-section a-spacing-small\"]");

                    bool featured = false;
                    if (header != null)
                    {
                        // Matched against the English text, so on sites in other languages offers
                        // are never marked as featured.
                        featured = header.InnerText.Contains("Featured Merchants");
                    }

                    // Offer rows use medium spacing on some pages and mini spacing on others; the
                    // medium form wins when both exist.
                    HtmlNodeCollection offers = section.SelectNodes(".//div[@class = \"a-row a-spacing-medium olpOffer\"]") != null ?
                        section.SelectNodes(".//div[@class = \"a-row a-spacing-medium olpOffer\"]") : section.SelectNodes(".//div[@class = \"a-row a-spacing-mini olpOffer\"]");

                    if (offers != null)
                    {
                        int count = 0;
                        foreach (HtmlNode offer in offers)
                        {
                            AmazonShop shop = new AmazonShop(Engine, this);
                            // Two extraction pairs are tried on each offer; each pair that
                            // succeeds sets the shop's fields, calls AddShop with that same shop
                            // object and adds one to count.
                            if (shop.ExtractName(offer) && shop.ExtractPrice(offer))
                            {
                                shop.FeaturedMerchant = featured;
                                shop.ExtractCondition(offer);
                                // The used level comes from the page URL, not from the offer
                                // itself: "condition=used" anywhere in the address, in any case,
                                // sets Level to 2, otherwise Level stays as AmazonShop set it.
                                if (uri.ToLower().Contains("condition=used"))
                                {
                                    shop.Level = 2;
                                }
                                AddShop(shop);
                                count++;
                            }

                            if (shop.GetName(offer) && shop.GetPrice(offer))
                            {
                                shop.FeaturedMerchant = featured;
                                shop.GetCondition(offer);
                                if (uri.ToLower().Contains("condition=used"))
                                {
                                    shop.Level = 2;
                                }
                                AddShop(shop);
                                count++;
                            }

                            // count starts at zero for each section, so the cap of providerMaximum
                            // applies per section on each page, not to the record's total.
                            if (count >= providerMaximum)
                            {
                                break;
                            }
                        }
                    }
                }

                // follow the next page of the offer list
                HtmlNode nextPage = body.SelectSingleNode(".//li[@class = \"a-last\"]");
                // The "a-last" item holds an anchor only when another page exists, so the
                // recursion ends on the last page; the relative href is decoded and prefixed with
                // the site.
                if (nextPage != null)
                {
                    HtmlNode nextLink = nextPage.SelectSingleNode("./a[@href]");
                    if (nextLink != null)
                    {
                        StockShopInfo(Engine.Site + HtmlDoc.Decode(nextLink.Attributes["href"].Value));
                    }
                }
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Rebuilds the new and used counts and lowest prices from _shops by Level. The new lowest
        /// starts from the product page price, or int.MaxValue as text when Price is empty, and any
        /// cheaper level-1 shop replaces it: with a price of 1980 and shops at 2100 and 1850 the
        /// result is 1850. A value that double.Parse rejects ends the method in the empty catch,
        /// leaving fields set up to that point.
        /// </summary>
        public void UpdateSummary()
        {
            try
            {
                _summary.NewNumber = _shops.Where(shop => shop.Level == 1).Count();
                _summary.UsedNumber = _shops.Where(shop => shop.Level == 2).Count();

                string lowest = string.Empty;
                if (this.Price.Length == 0)
                {
                    lowest = int.MaxValue.ToString();
                }
                else
                {
                    lowest = HtmlDoc.ScrapeValue(Price);
                }
                // Set before looking at shops so that with no new offers the summary still shows
                // the product page price.
                _summary.NewLowestPrice = HtmlDoc.FormatPrice(lowest, Engine.Site);
                
                // get lowest price for new
                foreach (Provider shop in _shops.Where(shop => shop.Level == 1))
                {
                    string val = HtmlDoc.ScrapeValue(shop.Price);

                    if (double.Parse(lowest) > double.Parse(val))
                    {
                        lowest = val;
                    }
                }
                if (_summary.NewNumber > 0)
                {
                    _summary.NewLowestPrice = HtmlDoc.FormatPrice(lowest, Engine.Site);
                }

                // get lowest price for user
                var usedList = _shops.Where(shop => shop.Level == 2);
                if (usedList != null && usedList.Count() > 0)
                {

                    // The used search starts from the first used shop, so its condition is
                    // reported unless a strictly cheaper one follows; ties keep the earlier shop's
                    // condition.
                    Provider firstProv = usedList.First();
                    lowest = HtmlDoc.ScrapeValue(firstProv.Price);
                    _summary.UsedCondition = firstProv.Condition;

                    foreach (Provider shop in usedList)
                    {
                        string val = HtmlDoc.ScrapeValue(shop.Price);

                        if (double.Parse(lowest) > double.Parse(val))
                        {
                            lowest = val;
                            _summary.UsedCondition = shop.Condition;
                        }
                    }
                    if (_summary.UsedNumber > 0)
                    {
                        _summary.UsedLowestPrice = HtmlDoc.FormatPrice(lowest, Engine.Site);
                    }
                }


            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Like UpdateSummary, but the product page price is ignored and only offers counted as in
        /// stock are compared. With no qualifying new offer, NewLowestPrice keeps the formatted
        /// int.MaxValue written below. Used offers whose condition text contains "可" are left out
        /// of the used lowest price, though UsedNumber still counts them.
        /// </summary>
        public void UpdateSummaryInStock()
        {
            
            try
            {
                _summary.NewNumber = _shops.Where(shop => shop.Level == 1).Count();
                _summary.UsedNumber = _shops.Where(shop => shop.Level == 2).Count();

                string lowest = string.Empty;
                // int.MaxValue serves as the starting value, and the string comparison further
                // down tests whether any shop replaced it.
                lowest = int.MaxValue.ToString();

                _summary.NewLowestPrice = HtmlDoc.FormatPrice(lowest, Engine.Site);

                // get lowest price for new (an area without an in-stock text takes every new offer)
                foreach (Provider shop in _shops.Where(shop => shop.Level == 1 && (!_chkStock.ContainsKey(_area) || shop.Stock.Contains(_chkStock[_area]))))
                {
                    string val = HtmlDoc.ScrapeValue(shop.Price);

                    if (double.Parse(lowest) > double.Parse(val))
                    {
                        lowest = val;
                    }
                }
                if (_summary.NewNumber > 0)
                {
                    // Keeps the start value from being formatted again when no in-stock shop beat
                    // it.
                    if (lowest != int.MaxValue.ToString())
                    {
                        _summary.NewLowestPrice = HtmlDoc.FormatPrice(lowest, Engine.Site);
                    }
                }

                // get lowest price for user
                var usedList = _shops.Where(shop => shop.Level == 2 && !(shop.Condition.Contains("可")));
                if (usedList != null && usedList.Count() > 0)
                {

                    Provider firstProv = usedList.First();
                    lowest = HtmlDoc.ScrapeValue(firstProv.Price);
                    _summary.UsedCondition = firstProv.Condition;

                    foreach (Provider shop in usedList)
                    {
                        string val = HtmlDoc.ScrapeValue(shop.Price);

                        if (double.Parse(lowest) > double.Parse(val))
                        {
                            lowest = val;
                            _summary.UsedCondition = shop.Condition;
                        }
                    }
                    if (_summary.UsedNumber > 0)
                    {
                        _summary.UsedLowestPrice = HtmlDoc.FormatPrice(lowest, Engine.Site);
                    }
                }


            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// False when a new offer was recorded or the product page had a price; true otherwise.
        /// </summary>
        public bool UsedOnly
        {
            get
            {
                if (_newExist || _price.Length != 0)
                {
                    return false;
                }

                return true;
            }
        }

        #region AmazonRecord Inner Function

        /// <summary>
        /// Detects an age-check page: only the first center element is looked at, and it counts
        /// when its direct span child reads exactly "警告" (Japanese for "warning"). yesLink gets the
        /// absolute URL of the first link in that element whose text contains "はい" ("yes"). The
        /// method returns true for a warning page even when no such link exists, leaving yesLink
        /// null.
        /// </summary>
        private bool ChkAdultLink(HtmlNode node, out string yesLink)
        {
            yesLink = null;

            var center = node.SelectNodes(".//center");

            if (center != null)
            {
                var span = center[0].SelectSingleNode("./span");

                if (span != null)
                {
                    if (span.InnerText.Equals("警告"))
                    {
                        HtmlNodeCollection links = center[0].SelectNodes(".//a");
                        foreach (HtmlNode link in links)
                        {
                            if (link.InnerText.Contains("はい"))
                            {
                                yesLink = Engine.Site + HtmlDoc.Decode(link.Attributes["href"].Value);
                                break;
                            }
                        }

                        return true;
                    }
                }
            }


            return false;

        }

        /// <summary>
        /// Takes the first li element mentioning "Shipping Weight", or failing that the first table
        /// row. The greedy pattern runs from the label to the last closing parenthesis, the split
        /// keeps the text before the first parenthesis, and spaces and colons are trimmed:
        /// "Shipping Weight: 1.2 pounds (View shipping rates)" gives "1.2 pounds". Text without
        /// parentheses leaves _weight unchanged.
        /// </summary>
        private string GetWeight(HtmlNode body)
        {
            HtmlNode Weight = null;
            var weightNodes = body.SelectNodes(".//li").Where(li => li.InnerText.Contains("Shipping Weight")).ToArray();
            if (weightNodes.Count() > 0)
            {
                Weight = weightNodes[0];
            }
            else
            {
                var weightNodes2 = body.SelectNodes(".//tr").Where(li => li.InnerText.Contains("Shipping Weight")).ToArray();
                if (weightNodes2.Count() > 0)
                {
                    Weight = weightNodes2[0];
                }
            }

            if (Weight != null)
            {
                Regex regex = new Regex(@"Shipping Weight.*\(.*\)");
                Match match = regex.Match(Weight.InnerText);
                if (match.Success)
                {
                    _weight = match.Value.Split(new string[] { "Shipping Weight", "(", ")" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim(new char[] { ' ', ':'});
                }                            
            }

            return _weight;
        }

        /// <summary>
        /// First looks for a "pricePerUnit" span whose parent has id actualPriceExtraMessaging and
        /// strips its outer parentheses, so "(+ $4.99 shipping)" becomes "+ $4.99 shipping".
        /// Failing that, the span with that id is used, trimmed and cut at its first newline: "FREE
        /// Shipping\n Details" becomes "FREE Shipping". Empty text leaves _shipping unchanged, and
        /// errors are swallowed.
        /// </summary>
        private string GetShipping(HtmlNode body)
        {
            try
            {
                var ShippingNodes = body.SelectNodes(".//span").Where(
                    ship => ship.Attributes.Contains("class") && ship.Attributes["class"].Value.Equals("pricePerUnit") &&
                    ship.ParentNode.Id != null && ship.ParentNode.Id.Equals("actualPriceExtraMessaging")).ToArray();
                if (ShippingNodes.Count() > 0)
                {
                    _shipping = ShippingNodes[0].InnerText.Trim(new char[] { '(', ')' });
                }
                else
                {
                    var ShippingNodes2 = body.SelectNodes(".//span").Where(
                        ship => ship.Id != null && ship.Id.Equals("actualPriceExtraMessaging")).ToArray();
                    if (ShippingNodes2.Count() > 0)
                    {
                        string ship = ShippingNodes2[0].InnerText.Trim();
                        if (ship.Length > 0 || ship.Contains('\n'))
                        {
                            _shipping = ship;
                            if (ship.Contains("\n"))
                            {
                                _shipping = ship.Substring(0, ship.IndexOf("\n"));
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {

            }

            return _shipping;
        }


        /// <summary>
        /// The btAsinTitle span wins and overwrites any earlier name; the h1 title is used only
        /// while _name is still empty, so a name set by GetBrief survives when that span is
        /// missing. _name must be non-null on entry because of the Equals call.
        /// </summary>
        private string GetName(HtmlNode body)
        {
            try
            {
                // get name value first time
                try
                {

                    HtmlNodeCollection spans = body.SelectNodes(".//span[@id]");
                    foreach (HtmlNode span in spans)
                    {
                        if (span.Id.Equals("btAsinTitle"))
                        {
                            _name = HtmlDoc.Decode(span.InnerText);
                            break;
                        }
                    }

                    if (_name.Equals(string.Empty))
                    {

                        HtmlNode node = body.SelectSingleNode(".//h1[@id =  \"title\"]");
                        if (node != null)
                        {
                            _name = HtmlDoc.Decode(node.InnerText);
                        }
                    }

                    _name = _name.Replace("\n", "");
                }
                catch (Exception) { }

            }
            finally
            {
                // Runs even when scraping threw, so the name always ends up without newlines and
                // trimmed.
                _name = _name.Replace("\n", "").Trim();
            }

            return _name;

        }

        /// <summary>
        /// Tries in order the actualPriceValue span, then rows of the price table or div matched
        /// against the site's price label and then against "Sale:", then the priceBlock div. Sites
        /// with no entry in _priceArea return an empty string without scraping, although the
        /// finally block still cleans up any existing _price. Only the first non-empty source is
        /// used, because each later stage runs while _price is still empty.
        /// </summary>
        private string GetPrice(HtmlNode body)
        {
            try
            {
                
                if (!_priceArea.ContainsKey(_area))
                {
                    return string.Empty;
                }

                string strPriceArea = _priceArea[_area];

                try
                {

                    HtmlNodeCollection spans = body.SelectNodes(".//span");
                    foreach (HtmlNode span in spans)
                    {
                        if (span.Id != null && span.Id.Equals("actualPriceValue"))
                        {
                            _price = span.InnerText;
                            break;
                        }
                    }


                    if (_price.Equals(string.Empty))
                    {

                        HtmlNode node = body.SelectSingleNode(".//table[@id =  \"price\"]")!= null ? 
                            body.SelectSingleNode(".//table[@id =  \"price\"]") : body.SelectSingleNode(".//div[@id =  \"price\"]");
                        if (node != null)
                        {
                            HtmlNodeCollection nodes = node.SelectNodes(".//tr");
                            foreach (HtmlNode child in nodes)
                            {
                                // Row text loses its spaces and newlines before matching, so
                                // "Price: $ 12.99" becomes "Price:$12.99", matches, and after
                                // removing "Price:" leaves "$12.99". The label goes into the
                                // pattern unescaped; the labels in the table contain no regex
                                // metacharacters.
                                var regexHonbai = new Regex(strPriceArea + @"\:[^0-9]*[0-9][0-9\,\.]*");
                                var matchHonbai = regexHonbai.Match(child.InnerText.Trim().Replace(" ", "").Replace("\n", ""));
                                if (matchHonbai.Success)
                                {
                                    _price = matchHonbai.Value.Replace(strPriceArea + ":", "");
                                    break;
                                }
                            }

                            // A second pass over the same rows looks for "Sale:"; a hit overwrites
                            // the value from the first pass, so a sale price wins over the list
                            // price.
                            HtmlNodeCollection nodes2 = node.SelectNodes(".//tr");
                            foreach (HtmlNode child in nodes2)
                            {
                                var regexHonbai = new Regex(@"Sale\:[^0-9]*[0-9][0-9\,\.]*");
                                var matchHonbai = regexHonbai.Match(child.InnerText.Trim().Replace(" ", "").Replace("\n", ""));
                                if (matchHonbai.Success)
                                {
                                    _price = matchHonbai.Value.Replace("Sale:", "");
                                    break;
                                }
                            }

                        }
                    }

                    if (_price.Equals(string.Empty))
                    {

                        HtmlNode node = body.SelectSingleNode(".//div[@id =  \"priceBlock\"]");
                        if (node != null)
                        {
                            // Uses the priceLarge element when present, else the first element
                            // after the label, else the whole block text without the label.
                            if (node.SelectSingleNode(".//*[@class =\"priceLarge\"]") != null)
                            {
                                _price = node.SelectSingleNode(".//*[@class =\"priceLarge\"]").InnerText.Trim();
                            }
                            else if (node.SelectSingleNode(".//*[@class =\"priceBlockLabel\"]") != null)
                            {
                                HtmlNode nextSibling = node.SelectSingleNode(".//*[@class =\"priceBlockLabel\"]").NextSibling;
                                // Skips text and comment nodes after the label; if no element
                                // follows, NextSibling becomes null and the catch ends the price
                                // search.
                                while (nextSibling.NodeType != HtmlNodeType.Element)
                                {
                                    nextSibling = nextSibling.NextSibling;
                                }
                                _price = nextSibling.InnerText.Trim();
                            }
                            else
                            {
                                _price = node.InnerText.Replace(strPriceArea + ":", "").Trim();
                            }

                        }
                    }

                }
                catch (Exception) 
                {
                }

            }
            finally 
            {
                // A range keeps its upper end: "$10.00 - $20.00" splits into "$10.00 " and "
                // $20.00", and the second part is taken; a value that only ends in a dash keeps
                // its single part.
                if (_price.Contains("-"))
                {
                    string[] PriceSplit = _price.Split(new string[]{"-"}, StringSplitOptions.RemoveEmptyEntries);
                    _price = PriceSplit.Length > 1 ? PriceSplit[1] : PriceSplit[0];
                }
                // Removes every lowercase "o" from the price text, not just a leading or trailing
                // one.
                _price = _price.Replace("o", "").Trim();
            }

            return _price;
        }

        /// <summary>
        /// Used when the description sits in an iframe: finds the inline script that mentions
        /// ProductDescriptionIframeResize, takes the quoted iframeContent assignment, URL-decodes
        /// it, loads it as a separate document and runs GetDescription on that document. The nested
        /// call appends straight to _description, so the record is updated through that field
        /// rather than through this method's return value.
        /// </summary>
        private string GetDescriptionScript(HtmlNode body)
        {
            var description = body.SelectNodes(".//script[@type = \"text/javascript\"]").Where(
                s => s.InnerText.Contains("ProductDescriptionIframeResize")
                );

            if (description != null && description.Count() > 0)
            {
                Regex regex = new Regex(@"var iframeContent = \"".*\"";");
                Match match = regex.Match(description.First().InnerText);
                if (match.Success)
                {
                    // Create temporary document to analyze
                    HtmlDocument tmpdoc = new HtmlDocument();
                    tmpdoc.LoadHtml(HttpUtility.UrlDecode(match.Value));

                    return GetDescription(tmpdoc.DocumentNode);
                }
            }


            return string.Empty;
        }

        /// <summary>
        /// Text is appended to _description, which this method never clears, so the result depends
        /// on what the field held on entry. Sources in order: matching "bucket" sections, then the
        /// productDescription div, then the iframe script, each later one only while nothing was
        /// found.
        /// </summary>
        private string GetDescription(HtmlNode body)
        {

            try
            {
                try
                {
                    var divBucket = body.SelectNodes(".//div[@class = \"bucket\"]");
                    if (divBucket != null && divBucket.Count() > 0)
                    {
                        // A bucket qualifies when its first h2, decoded and lowercased, contains
                        // the site's description word; sites without an entry in _productDesc skip
                        // this stage.
                        foreach (HtmlNode li in divBucket.Where(
                            delegate(HtmlNode t) { return t.ChildNodes.FindFirst("h2") != null && _productDesc.ContainsKey(_area) && HtmlDoc.Decode(t.ChildNodes.FindFirst("h2").InnerText).ToLower().Contains(_productDesc[_area]); }))
                        {
                            HtmlNode conNode = li.SelectSingleNode("./div[@class = \"content\"]");
                            if (conNode != null)
                            {
                                // Inside a matching section three content layouts are tried in
                                // order: description wrapper divs, the outer_postBodyPS div, then
                                // the bare text nodes of the content div.
                                if (conNode.SelectNodes("./div[@class = \"productDescriptionWrapper\"]") != null)
                                {
                                    foreach (string desc in conNode.SelectNodes("./div[@class = \"productDescriptionWrapper\"]").Select(d => HtmlDoc.Decode(d.InnerText)))
                                    {
                                        _description += desc.Trim().Replace("\n", "");
                                    }
                                }
                                else if (conNode.SelectNodes("./div[@id = \"outer_postBodyPS\"]") != null)
                                {
                                    foreach (string desc in conNode.SelectNodes("./div[@id = \"outer_postBodyPS\"]").Select(d => HtmlDoc.Decode(d.InnerText)))
                                    {
                                        _description += desc.Trim().Replace("\n", "");
                                    }
                                }
                                else if (conNode.ChildNodes.Where(c => c.NodeType == HtmlNodeType.Text).Count() > 0)
                                {
                                    foreach (string desc in conNode.ChildNodes.Where(c => c.NodeType == HtmlNodeType.Text).Select(d => HtmlDoc.Decode(d.InnerText)))
                                    {
                                        _description += HtmlDoc.Decode(desc.Trim()).Replace("\n", "");
                                    }
                                }
                            }
                        }
                    }

                    if (_description.Equals(string.Empty) && body.SelectSingleNode(".//div[@id = \"productDescription\"]") != null)
                    {
                        var descriptionNode = body.SelectSingleNode(".//div[@id = \"productDescription\"]");
                        _description += HtmlDoc.Decode(descriptionNode.InnerText.Trim()).Replace("\n", "");
                    }

                    if (_description.Equals(string.Empty))
                    {
                        GetDescriptionScript(body);
                    }

                }
                catch (Exception) { }

            }
            finally
            {
                // Environment.NewLine is the platform's line ending, so this removes "\r\n" pairs
                // on Windows, while lone "\n" were already dropped as each piece was added.
                _description = _description.Replace(Environment.NewLine, "");
            }


            return _description;
        }

        /// <summary>
        /// The Japanese scraper always runs first, so its prodImage URL, when found, is already in
        /// _imageUri before any site-specific scraper adds more. France, Germany and Italy share
        /// one scraper, Canada has its own, and the UK and US share the .com scraper. Other areas
        /// write a trace message and return the Japanese result.
        /// </summary>
        private string GetMainImage(HtmlNode body)
        {

            string MainImageUrl = GetMainImageJp(body);

            switch (_area)
            {
                case Nation.Japan: return MainImageUrl;
                case Nation.France:
                case Nation.Germany:
                case Nation.Italy: return GetMainImageDe(body);
                case Nation.Canada: return GetMainImageCa(body);
                case Nation.UnitedKingdom:
                case Nation.UnitedStates: return GetMainImageUs(body);
                default: break;
            }

            Trace.WriteLine(_area.ToString() + " is not supported!");

            return MainImageUrl;
        }

        /// <summary>
        /// Runs the German scraper (which runs the .com one) and then reads the imageBlockData
        /// script: JScript evaluates the eval argument to JSON text, and imageData.x.medias
        /// supplies up to four URL kinds per media entry. Each kind goes into its own list without
        /// duplicates. Only the large images are copied into _imageUri, in the finally block, so
        /// those found before an exception are kept. It always returns an empty string.
        /// </summary>
        private string GetMainImageCa(HtmlNode body)
        {
            try
            {
                GetMainImageDe(body);

                HtmlNodeCollection scripts = body.SelectNodes(".//script[@type = \"text/javascript\" and contains(. , \"imageBlockData\")]");
                if (scripts != null)
                {
                    foreach (HtmlNode script in scripts)
                    {
                        string img = string.Empty;
                        string jscript = JScript.GetParameters(script.InnerText.Trim(), "eval");
                        if (jscript != null)
                        {
                            img = JScript.Eval(jscript);
                            IDictionary<string, Object> dicImage = JsonParser.FromJson(img.Trim(new char[] { '(', ')' }));
                            if (dicImage.ContainsKey("imageData"))
                            {
                                if ((dicImage["imageData"] as IDictionary<string, Object>).ContainsKey("x") &&
                                    ((dicImage["imageData"] as IDictionary<string, Object>)["x"] as IDictionary<string, Object>).ContainsKey("medias"))
                                {
                                    List<Object> medias = ((dicImage["imageData"] as IDictionary<string, Object>)["x"] as IDictionary<string, Object>)["medias"] as List<Object>;
                                    foreach (Object media in medias)
                                    {
                                        IDictionary<string, Object> objDic = media as IDictionary<string, Object>;
                                        if (objDic.ContainsKey("largeImage") && !largeImage.Exists(o => o.AbsoluteUri.Equals((objDic["largeImage"] as string))))
                                        {
                                            largeImage.Add(new Uri((objDic["largeImage"] as string)));
                                        }
                                        if (objDic.ContainsKey("originalLargeImage") && !originalLargeImage.Exists(o => o.AbsoluteUri.Equals((objDic["originalLargeImage"] as string))))
                                        {
                                            originalLargeImage.Add(new Uri((objDic["originalLargeImage"] as string)));
                                        }
                                        if (objDic.ContainsKey("hiResImage") && !hiResImage.Exists(o => o.AbsoluteUri.Equals((objDic["hiResImage"] as string))))
                                        {
                                            hiResImage.Add(new Uri((objDic["hiResImage"] as string)));
                                        }
                                        if (objDic.ContainsKey("thumbImage") && !thumbImage.Exists(o => o.AbsoluteUri.Equals((objDic["thumbImage"] as string))))
                                        {
                                            thumbImage.Add(new Uri((objDic["thumbImage"] as string)));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                foreach (Uri u in largeImage)
                {
                    if (!_imageUri.Contains(u.AbsoluteUri))
                        _imageUri.Add(u.AbsoluteUri);
                }
            }

            return string.Empty;
        }

        
        private string GetMainImageDe(HtmlNode body)
        {
            // At first scrape and rewrite over all with German method
            GetMainImageUs(body);

            Regex regex = new Regex(@"registerImage\([^;]*\);");
            MatchCollection match = regex.Matches(body.InnerHtml);
            foreach (var m in match)
            {
                if (((Match)m).Success)
                {
                    Regex regex2 = new Regex(@"http://[^""]*");
                    Match match2 = regex2.Match(((Match)m).Value);
                    if (match2.Success)
                    {
                        if (!_imageUri.Contains(HtmlDoc.Decode(match2.Value)))
                        {
                            _imageUri.Add(HtmlDoc.Decode(match2.Value));
                        }
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gathers image URLs from several page layouts into _imageUri and returns its first entry,
        /// which may come from an earlier scraper. Wrapper-div images are added without a duplicate
        /// check; the script patterns below each sit in their own try, so one failing does not stop
        /// the rest. For each image entry the "landing" URL is preferred over "large", and when the
        /// value is a list its first element is taken.
        /// </summary>
        private string GetMainImageUs(HtmlNode body)
        {
            var imageNodes = body.SelectNodes(".//div[@class = \"main-image-inner-wrapper\"]");
            if (imageNodes != null && imageNodes.Count > 0)
            {
                foreach (HtmlNode node in imageNodes)
                {
                    var img = node.SelectSingleNode("./img[@src]");
                    if (img != null)
                    {
                        _imageUri.Add(img.Attributes["src"].Value);
                    }
                }
            }
            

            // Case for old type of .com
            Regex regex = new Regex(@"\'colorImages\': [^;]*", RegexOptions.Singleline);
            Match match = regex.Match(body.InnerHtml);
            try
            {
                if (match.Success)
                {
                    string temp = match.Value.Replace("\'colorImages\': ", "");
                    temp = temp.Substring(0, temp.IndexOf("\n")).TrimEnd(new char[] { ',', ' ' }).Replace("\'initial\'", "\"initial\""); ;

                    IDictionary<string, Object> data = JsonParser.FromJson(temp);
                    if (data.ContainsKey("initial"))
                    {
                        List<Object> imgs = data["initial"] as List<Object>;
                        foreach (Object img in imgs)
                        {
                            IDictionary<string, Object> objDic = img as IDictionary<string, Object>;
                            Object objUri = objDic.ContainsKey("landing") ? objDic["landing"] : objDic["large"];
                            if (objUri is List<Object>)
                            {
                                List<Object> objUris = objUri as List<Object>;
                                if (!_imageUri.Contains(objUris[0] as string))
                                {
                                    _imageUri.Add(objUris[0] as string);
                                }
                            }
                            else if (objUri is string)
                            {
                                if (!_imageUri.Contains(objUri as string))
                                {
                                    _imageUri.Add(objUri as string);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception) { }

            // Case for new type of .com
            Regex regex2 = new Regex(@"var colorImages =[^;]*;");
            Match match2 = regex2.Match(body.InnerHtml);
            try
            {
                if (match2.Success)
                {

                    // The match stops at the first semicolon, so removing semicolons only drops
                    // the terminating one.
                    IDictionary<string, Object> data = JsonParser.FromJson(match2.Value.Replace("var colorImages =", "").Replace(";", ""));
                    if (data.ContainsKey("initial"))
                    {
                        List<Object> imgs = data["initial"] as List<Object>;
                        foreach (Object img in imgs)
                        {
                            IDictionary<string, Object> objDic = img as IDictionary<string, Object>;
                            Object objUri = objDic.ContainsKey("landing") ? objDic["landing"] : objDic["large"];
                            if (objUri is List<Object>)
                            {
                                List<Object> objUris = objUri as List<Object>;
                                if (!_imageUri.Contains(objUris[0] as string))
                                {
                                    _imageUri.Add(objUris[0] as string);
                                }
                            }
                            else if (objUri is string)
                            {
                                if (!_imageUri.Contains(objUri as string))
                                {
                                    _imageUri.Add(objUri as string);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception) { }


            // Case for new type of .com
            Regex regex3 = new Regex(@"colorImages\.initial = \[.*\];");
            // Without Singleline the greedy pattern runs to the last "];" on the same line; the
            // array is wrapped as {"initial": ...}, and every semicolon in it is removed,
            // including any inside the image strings.
            Match match3 = regex3.Match(body.InnerHtml);
            try
            {
                if (match3.Success)
                {
                    string json = "{\"initial\":" + match3.Value.Replace("colorImages.initial = ", "").Replace(";", "") + "}";
                    IDictionary<string, Object> data = JsonParser.FromJson(json);
                    List<Object> imgs = data["initial"] as List<Object>;
                    foreach (Object img in imgs)
                    {
                        IDictionary<string, Object> objDic = img as IDictionary<string, Object>;
                        Object objUri = objDic.ContainsKey("landing") ? objDic["landing"] : objDic["large"];
                        if (objUri is List<Object>)
                        {
                            List<Object> objUris = objUri as List<Object>;
                            if (!_imageUri.Contains(objUris[0] as string))
                            {
                                _imageUri.Add(objUris[0] as string);
                            }
                        }
                        else if (objUri is string)
                        {
                            if (!_imageUri.Contains(objUri as string))
                            {
                                _imageUri.Add(objUri as string);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Case for DVD
            Regex regex4 = new Regex(@"data\[\""customerImages\""] =[^;]*;");
            Match match4 = regex4.Match(body.InnerHtml);
            try
            {
                if (match4.Success)
                {
                    Regex regex5 = new Regex(@"\""main\"":\[[^\]]*\]");
                    MatchCollection match5 = regex5.Matches(match4.Value);
                    foreach (Match m in match5)
                    {
                        if (m.Success)
                        {
                            string[] img = m.Value.Replace("\"main\":[", "").Replace("]", "").Split(new char[] { '\"', ',' }, StringSplitOptions.RemoveEmptyEntries);
                            if (img.Length > 0)
                            {
                                if (!_imageUri.Contains(img[0]))
                                {
                                    _imageUri.Add(img[0]);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Case for new type of .com
            Regex regex6 = new Regex(@"data\[\""colorImages\""] =[^;]*;");
            Match match6 = regex6.Match(body.InnerHtml);
            try
            {
                if (match6.Success)
                {

                    IDictionary<string, Object> data = JsonParser.FromJson(match6.Value.Replace("data[\"colorImages\"] =", "").Replace(";", ""));
                    if (data.Keys.Count > 0)
                    {
                        // Whatever the first key is named, its list is read as the image list.
                        List<Object> imgs = data[data.Keys.First()] as List<Object>;
                        foreach (Object img in imgs)
                        {
                            IDictionary<string, Object> objDic = img as IDictionary<string, Object>;
                            Object objUri = objDic.ContainsKey("landing") ? objDic["landing"] : objDic["large"];
                            if (objUri is List<Object>)
                            {
                                List<Object> objUris = objUri as List<Object>;
                                if (!_imageUri.Contains(objUris[0] as string))
                                {
                                    _imageUri.Add(objUris[0] as string);
                                }
                            }
                            else if (objUri is string)
                            {
                                if (!_imageUri.Contains(objUri as string))
                                {
                                    _imageUri.Add(objUri as string);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception) { }

            if (_imageUri.Count > 0)
            {
                return _imageUri[0];
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds the src of the img with id prodImage and returns the first collected URL, or null
        /// rather than an empty string when none has been collected.
        /// </summary>
        private string GetMainImageJp(HtmlNode body)
        {

            try
            {

                var imageNodes = body.SelectNodes(".//img");
                foreach (HtmlNode imageNode in imageNodes)
                {
                    if (imageNode.Id != null && imageNode.Id.Equals("prodImage"))
                    {
                        _imageUri.Add(imageNode.Attributes["src"].Value);

                        break;
                    }
                }
            }
            catch (Exception) { }


            if (_imageUri.Count > 0)
            {
                return _imageUri[0];
            }

            return null;
        }

        /// <summary>
        /// Takes the first span whose class is exactly availGreen, availOrange or availRed, so a
        /// class attribute holding several names does not match.
        /// </summary>
        private string GetStock(HtmlNode body)
        {
            try
            {
                var spans = body.SelectNodes(".//span");
                foreach (HtmlNode span in spans)
                {
                    if (span.Attributes.Contains("class"))
                    {
                        if (span.Attributes["class"].Value.Equals("availGreen") ||
                            span.Attributes["class"].Value.Equals("availOrange") ||
                            span.Attributes["class"].Value.Equals("availRed"))
                        {
                            _stock = span.InnerText;
                            break;
                        }
                    }
                }
            }
            catch (Exception) { }

            return _stock;
        }

        /// <summary>
        /// Only areas with a label in the switch get an offer-list link; any other area returns
        /// Engine.Site, which StockShopInfo(string, string) treats as "no link". For the others,
        /// the first href under olp_feature_div containing "condition=new" or "condition=used" is
        /// decoded and prefixed with the site; with no such link the result is again Engine.Site
        /// alone.
        /// </summary>
        private string GetStockShopUri(HtmlNode body, int level)
        {

            string uri = string.Empty;
            string condition = (level == 1) ? "new" : "used";
            int number = 0;

            string strCondition = string.Empty;
            switch (_area)
            {
                case Nation.Japan:
                    strCondition = level == 1 ? "新品の出品：" : "中古品の出品：";
                    break;

                case Nation.Canada:
                case Nation.UnitedStates:
                case Nation.UnitedKingdom:
                    strCondition = level == 1 ? "new" : "used";
                    break;

                case Nation.Italy:
                    strCondition = level == 1 ? "Nuovi:" : "Usati:";
                    break;
                case Nation.Germany:
                    strCondition = level == 1 ? "neu" : "gebraucht";
                    break;
                case Nation.France:
                    strCondition = level == 1 ? "neufs" : "d'occasion";
                    break;
                case Nation.Spain:
                    strCondition = level == 1 ? "Nuevos" : "Utilizados";
                    break;
                default:
                    break;
            }

            if (strCondition == string.Empty)
            {
                return Engine.Site;
            }

            try
            {
                HtmlNodeCollection nodes = body.SelectNodes(".//div[@id = \"olp_feature_div\"]/.//a[@href]");
                if (nodes != null)
                {
                    if (nodes.Where(o => o.Attributes["href"].Value.Contains("condition=" + condition)).Count() > 0)
                    {
                        HtmlNode hNode = nodes.Where(o => o.Attributes["href"].Value.Contains("condition=" + condition)).First();
                        uri = HtmlDoc.Decode(hNode.Attributes["href"].Value);

                    }
                }


                if (condition.Equals("new") && number != 0)
                {
                    _newExist = true;
                }
                if (condition.Equals("used") && number != 0)
                {
                    _usedExist = true;
                }

                // Adds this level's offer count to the record's running total.
                provider_number += number;

            }
            catch (Exception) { }

            return Engine.Site + uri;
        }

        private int provider_number = 0;
        /// <summary>
        /// Offer cap per section on each offer-list page, checked after each offer in
        /// StockShopInfo(string, string).
        /// </summary>
        private int providerMaximum = 50;
        /// <summary>
        /// Replaced by the engine's encoding in the root constructor.
        /// </summary>
        private string _encode = "UTF-8";

        /// <summary>
        /// These four lists are filled only by GetMainImageCa; only largeImage is copied into
        /// _imageUri.
        /// </summary>
        private List<Uri> largeImage = new List<Uri>();
        private List<Uri> originalLargeImage = new List<Uri>();
        private List<Uri> hiResImage = new List<Uri>();
        private List<Uri> thumbImage = new List<Uri>();

        /// <summary>
        /// Replaced by the area passed to each constructor; it selects the label tables, the image
        /// scraper and the associate tag.
        /// </summary>
        private Nation _area = Nation.Japan;

        /// <summary>
        /// Price label per site, matched before a colon in price table rows and removed from
        /// priceBlock text; sites without an entry get no price at all.
        /// </summary>
        private IDictionary<Nation, string> _priceArea = new Dictionary<Nation, string>
        {
            {Nation.UnitedKingdom, "Price"},
            {Nation.Canada, "Price"},
            {Nation.UnitedStates, "Price"},
            {Nation.Germany, "Preis"},
            {Nation.France, "Prix"},
            {Nation.Italy, "Prezzo"},
            {Nation.Japan, "価格"},
        };

        /// <summary>
        /// In-stock phrase per site ("在庫あり" is Japanese for "in stock"); UpdateSummaryInStock
        /// counts a new offer only when its stock text contains it, and areas without an entry
        /// accept every new offer.
        /// </summary>
        private IDictionary<Nation, string> _chkStock = new Dictionary<Nation, string>
        {
            {Nation.Japan, "在庫あり"},
            {Nation.UnitedStates, "In Stock"},
        };


        /// <summary>
        /// Words looked for in bucket headings; they are lowercase because the heading text is
        /// lowercased before comparing, and ToLower leaves the Japanese entry unchanged.
        /// </summary>
        private IDictionary<Nation, string> _productDesc = new Dictionary<Nation, string>{
            {Nation.UnitedStates, "description"},
            {Nation.Canada, "description"},
            {Nation.UnitedKingdom, "description"},
            {Nation.Germany, "beschreibung"},
            {Nation.France, "description"},
            {Nation.Italy, "descrizione"},
            {Nation.Japan, "商品の説明"},
        };

        #endregion

    }
}
