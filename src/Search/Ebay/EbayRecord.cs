/*
 * Scrapes one item listing into the fields of a Record. GetBrief reads name, link and price from a
 * search-result node. It tries one markup layout first, then a fallback layout for any field still
 * empty, and it cuts the query string off the link. RefreshDetails then downloads the page at that
 * link and fills item number, UPC, condition, description, category, converted price, seller and
 * images. Only when the static NotGetShipment is false does it also fetch a shipping cost, through
 * a separate rate query that needs the item number found earlier. GetExtendedInfo copies the
 * collected fields into the info dictionary for output.
 */
using System;
using Json;
using Velnefen.Search.HtmlParser;
using System.Text.RegularExpressions;
using Velnefen.Net;
using System.Collections.Generic;
using System.Linq;

namespace Velnefen.Search.Ebay
{
	public class EbayRecord : Record
	{
		/// <summary>
		/// Filled from the seller link in RefreshDetails; only its ID reaches GetExtendedInfo.
		/// </summary>
		private Provider _seller = new Provider ();
		private string _jpnPrice = string.Empty;
		private string _ships2 = string.Empty;
		private string _zipCode = string.Empty;
		private string _ships2Code = string.Empty;

		/// <summary>
		/// Format template for the rate query: slot 0 is the item number, 1 the country code, 2 the
		/// callback name that wraps the response and 3 the zip code; slot 3 is the last argument
		/// but sits before slot 2 in the string.
		/// </summary>
		private string _QueryShipment = "http://www.ebay.com/itm/getrates?item={0}&quantity=&country={1}&zipCode={3}&co=0&cb={2}";

		/// <summary>
		/// Static, so one switch covers every record; while it is true, which is the default,
		/// RefreshDetails skips the extra shipping request per item.
		/// </summary>
		public static bool NotGetShipment = true;

		#region Constructor
		public EbayRecord (ISearch engine) : base (engine)
		{
		}

		/// <summary>
		/// RefreshDetails later overwrites this category with whatever _GetCategory returns, which
		/// can be empty.
		/// </summary>
		public EbayRecord(ISearch engine, string category) : this(engine)
		{
			_category = category;
		}
		#endregion

		/// <summary>
		/// Scans for brief information in the specific html structure.
		/// </summary>
		/// <returns><c>true</c>, if brief was gotten, <c>false</c> otherwise.</returns>
		/// <param name="node">Node.</param>
		public override bool GetBrief (HtmlNode node)
		{
			try{
				// Takes the first div whose class is exactly "ittl" and holds an anchor; an anchor
				// marked as the name and carrying a title supplies both link and name, and the
				// loop stops there. A node with no divs gives an empty collection, so the loop
				// does nothing.
				foreach(var d in (node.SelectNodes(".//div") ?? new HtmlNodeCollection(node)).Where(d => d.Attributes.Contains("class") && d.Attributes["class"].Value.Equals("ittl") && d.SelectSingleNode(".//a") != null))
				{
					var a = d.SelectSingleNode(".//a");
					if(a.Attributes.Contains("itemprop") && a.Attributes["itemprop"].Value.Equals("name") && a.Attributes.Contains("title"))
					{
						_link = a.Attributes["href"].Value;
						_name = HtmlDoc.Decode(a.InnerText.Trim());
						break;
					}
				}

				// Only the first div tagged as price is used.
				foreach(var d in (node.SelectNodes(".//div") ?? new HtmlNodeCollection(node)).Where(d => d.Attributes.Contains("itemprop") && d.Attributes["itemprop"].Value.Equals("price")))
				{
					_price = d.InnerText.Trim();
					break;
				}

				//from search list
				{
					// Fallback layout: each field is filled only if the pass above left it empty,
					// so values found there are never overwritten.
					HtmlNode a = node.SelectSingleNode(".//a[@itemprop=\"url\"]");
					if(_link.Equals(string.Empty) && a != null)
					{
						_link = HtmlDoc.Decode(a.Attributes["href"].Value);
					}

					HtmlNode b = node.SelectSingleNode(".//a[@itemprop=\"name\"]");
					if(_name.Equals(string.Empty) && b != null)
					{
						_name = HtmlDoc.Decode(b.InnerText).Trim();
					}

					HtmlNode c = node.SelectSingleNode(".//span[@itemprop=\"price\"]");
					if(_price.Equals(string.Empty) && c != null)
					{
						_price = c.InnerText.Trim();
					}
				}
			}catch(Exception) {}
			finally{
				// Runs even when parsing throws, so any link found is cut at its query string,
				// e.g. "a/b?x=1" becomes "a/b"; RefreshDetails later downloads this same link.
				if(_link.Contains("?")){
					_link = _link.Substring(0, _link.IndexOf("?"));
				}
			}
			// Exceptions above are swallowed, so the result comes from the base class check, not
			// from whether parsing here succeeded.
			return base.GetBrief (node);
		}

		/// <summary>
		/// Enumerate details such as ID, Image, Description, Shipping cost..
		/// </summary>
		/// <returns><c>true</c>, if refreshed, <c>false</c> otherwise.</returns>
		public override bool RefreshDetails ()
		{
			bool success = false;
			try
			{
				// Needs _link from GetBrief; a missing document throws into the catch, so the
				// method returns false and keeps whatever fields were set before.
				HtmlDocument doc = htmldoc.Get(_link, "UTF-8");
				if (doc == null || doc.DocumentNode == null) { throw new Exception (); }
				HtmlNode _body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				HtmlNodeCollection divs = _body.SelectNodes(".//div");

				#region Get Item Specifics
				HtmlNode itemSpecifics = _body.SelectSingleNode(".//div[@id = \"vi-desc-maincntr\"]");
				if(itemSpecifics != null){
					HtmlNode itemNumberNode = itemSpecifics.SelectSingleNode(".//div[contains(@class, \"u-flL iti-act-num\")]");
					if(itemNumberNode != null){
						// The first run of digits, after any label such as "eBay item number:".
						Regex reg = new Regex ("[0-9]+");
						// Newlines are removed first, so digits split across lines join into one
						// run.
						Match m = reg.Match(itemNumberNode.InnerText.Replace("\n", ""));
						if(m.Success){
							ID[Code.OTHER] = m.Value;
						}
					}

					if(_body.SelectNodes(".//td[@class = \"attrLabels\"]") != null){
						var upcNodes = from i in _body.SelectNodes(".//td[@class = \"attrLabels\"]")
									   where i.InnerText.Contains("UPC:") 
									   select i;
						if (upcNodes != null) {
							if (upcNodes.Count () > 0) {
								// Whitespace text nodes can follow the label cell, so siblings are
								// walked until the first element, the value cell, whose trimmed
								// text becomes the UPC.
								HtmlNode node = upcNodes.First().NextSibling;
								while(node.NodeType != HtmlNodeType.Element){
									node = node.NextSibling;
								}
								ID[Code.UPC] = node.InnerText.Trim ();
							}
						}
					}

					#region condition
					HtmlNode condition = _body.SelectSingleNode(".//div[@id = \"vi-itm-cond\"]");
					if(condition != null){
						_condition = HtmlDoc.Decode(condition.InnerText);
					}
					#endregion

					#region Description
					// Only the first div whose class is exactly "itemAttr" is used; its raw HTML
					// is kept in _reserveInfo[2] and its decoded text becomes the description.
					foreach(var d in divs){
						if(d.Attributes.Contains("class") && d.Attributes["class"].Value.Equals("itemAttr")){
							_reserveInfo[2] = d.InnerHtml;
							_description = HtmlDoc.Decode(d.InnerText.Trim());
							// Strips comment markers left in the decoded text; the next regex then
							// folds each run of newlines into one space, e.g. "a\n\nb" becomes "a
							// b".
							Regex reg = new Regex ("<!--[^-][^-][^>]*-->");
							foreach (Match m in reg.Matches(_description)){
								_description = _description.Replace(m.Value, "");
							}
							reg = new Regex ("\n+");
							foreach (Match m in reg.Matches(_description)){
								_description = _description.Replace(m.Value, " ");
							}
							break;
						}
					}
					#endregion
				}
				#endregion

				#region Get category
				// Reads the breadcrumb cell; see _GetCategory for when this yields an empty
				// string.
				_category = _GetCategory(_body.SelectNodes(".//td"), "vi-VR-brumb-lnkLst");
				#endregion

				#region Get present price in Japanese Yen (approximately)

				HtmlNode jpnNode = _body.SelectSingleNode(".//div[@id = \"prcIsumConv\"]");
				if(jpnNode != null)
				{
					// When a converted price is shown, it replaces the price from GetBrief, minus
					// its "Approximately " prefix.
					_price = jpnNode.InnerText.Replace("Approximately ", "");
				}
				#endregion

				#region Get seller ID
				// The title attribute of the seller link is kept as the seller ID, and its text as
				// the display name.
				HtmlNode sellerNode = _body.SelectSingleNode(".//div[@class = \"mbg\"]/a[@href and @title]");
				if(sellerNode != null){
					_seller.ID = sellerNode.Attributes["title"].Value;
					_seller.Name = HtmlDoc.Decode(sellerNode.InnerText);
				}
				#endregion

				#region Get image
				// Searches the whole body HTML, because the image URLs sit in embedded script data
				// rather than in elements.
				_GetImageUrl(_body.InnerHtml);
				#endregion

				#region Get Shipment Cost
				if(!NotGetShipment){
					// Needs ID[Code.OTHER] from the item-number step above, or no query is sent.
					_GetShipmentCost(_body);
				}
				#endregion
				success = true;
			}
			catch(Exception){}
			return success;
		}

		private void _GetShipmentCost(HtmlNode _body)
		{
			HtmlNode shipsToNode = _body.SelectSingleNode(".//div[@id = \"shipsTo\"]");
			if(shipsToNode != null){
				// The ships-to text, with its label removed, picks a country code, plus a zip code
				// in the United States case; any other destination leaves the code empty and no
				// rate is requested.
				_ships2 = HtmlDoc.Decode(shipsToNode.InnerText).Trim().Replace("Ships to:", "").Trim();
				if(_ships2.Contains("Worldwide") || _ships2.Contains("Asia") || _ships2.Contains("Japan")){
					HtmlNode countryNode = _body.SelectSingleNode(".//select[@id =\"shCountry\"]");
					if(countryNode != null){
						_ships2Code = "104";
					}
				} else if(_ships2.Contains("United States") || _ships2.Contains("America")) {
					_ships2Code = "1";
					_zipCode = "97224";
				}
				if(_ships2Code.Length > 0 && ID[Code.OTHER].Length > 0){
					_shipping = _GetShippingCost(ID[Code.OTHER], _ships2Code, _zipCode);
				}
			}	
		}

		private string _GetShippingCost(string itemnumber, string countryCode, string zipCode = "")
		{
			// Callback name sent with the query; the response comes back as this name followed by
			// the JSON in parentheses.
			string param = "jQuery17006951390905305743_1371445817816";
			string url = string.Format (_QueryShipment, itemnumber, countryCode, param, zipCode);
			// Returned unchanged when the request, parsing or lookup fails.
			string Shipping = "Contact the seller";
			try{
				string data = htmldoc.GetJavascript(url, "text/javascript, application/javascript, application/ecmascript, application/x-ecmascript, */*; q=0.01", _link, new List<string>() {
					"X-Requested-With: XMLHttpRequest"
				});
				// Strips the callback wrapper, meaning the leading name, its parenthesis and all
				// trailing ')' characters, which leaves the JSON text.
				data = data.Replace(param + "(", "").TrimEnd(new char[]{')'});
				var dict= JsonParser.FromJson (data);
				if(dict.ContainsKey("shippingSummary")){
					HtmlDocument doc = new HtmlDocument();
					// The summary value is an HTML fragment, and the cost is read from its span
					// with id "fshippingCost".
					doc.LoadHtml(dict["shippingSummary"] as string);
					if (doc == null || doc.DocumentNode == null) { return Shipping; }
					HtmlNode item = doc.DocumentNode.SelectSingleNode(".//span[@id = \"fshippingCost\"]");
					if(item != null){
						Shipping = HtmlDoc.Decode(item.InnerText);
					}
				}
			}catch(Exception){
			}
			return Shipping;
		}

		private int _GetImageUrl (string html)
		{
			// Matches quoted displayImgUrl pairs whose value starts with "http:"; values with
			// other schemes are not picked up.
			Regex reg = new Regex ("\"displayImgUrl\":\"http:[^\\\"]*\"");
			MatchCollection m = reg.Matches(html);
			foreach (Match d in m) {
				// Splitting on quotes drops empty pieces, so the last piece is the URL; escaped
				// slashes are turned back into "/", and the query string is cut before the URL is
				// added if not already present.
				var v = d.Value.Split (new char[]{ '"' }, StringSplitOptions.RemoveEmptyEntries);
				var url = v [v.Length - 1].Replace ("\\u002F", "/");
				if(url.Contains("?")){
					url = url.Substring(0, url.IndexOf("?"));
				}
				if (!_imageUri.Contains (url)) {
					_imageUri.Add (url);
				}
			}
			// Returns the count of distinct image URLs collected so far, including those from
			// earlier calls.
			return _imageUri.Count;
		}

		private string _GetCategory (HtmlNodeCollection tds, string aspect)
		{
			// A category is returned only when exactly one cell carries the given id; it is the
			// text of that cell's last link, the deepest breadcrumb level. No match or several
			// matches give an empty string.
			var cells = from td in tds where td.Id != null && td.Id.Equals (aspect) select td;
			int num = cells.Count ();
			if (num == 1) {
				HtmlNodeCollection categories = cells.ToArray () [0].SelectNodes (".//a");
				return categories [categories.Count - 1].InnerText;
			}
			return string.Empty;
		}

		public override bool GetExtendedInfo (out IDictionary<string, string> reference)
		{
			_info ["Name"] = _name;
			// Number prefers ISBN, then UPC, then the item number; with an empty ISBN and UPC
			// "0123", it is "0123".
			_info ["Number"] = ID[Code.ISBN].Length > 0 ? ID[Code.ISBN] : (ID[Code.UPC].Length > 0 ? ID[Code.UPC] : ID[Code.OTHER]);
			_info ["Image"] = _imageUri.Count > 0 ? _imageUri [0] : string.Empty;
			_info ["URL"] = _link;
			_info ["Condition"] = _condition;
			_info ["Seller"] = _seller.ID;
			// Shipping is updated only if the key already exists in _info; this method never adds
			// it.
			if (_info.ContainsKey ("Shipping")) {
				_info ["Shipping"] = _shipping;
			}
			_info ["Price"] = _price;
			return base.GetExtendedInfo (out reference);
		}
	}
}
