/*
 * Scrapes a travel-listing site in two stages. First it builds a location category tree by
 * crawling nested area tables. Then it collects listing records from a category, descending
 * through sub-area tables until it reaches pages judged to be end branches. LoadCategory fills the
 * top-level category array, and _LoadCategoryArea supplies each node's children. Scrap recurses
 * into sub-areas and hands end branches to _scrapOneCategory, which creates a TripadvisorRecord
 * for each listing and calls GetBrief and then RefreshDetails on it. Work is spread across threads
 * with Parallel.ForEach, shared lists are guarded by lock, and exceptions are swallowed so callers
 * get whatever was collected before the failure.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

using System.Xml;

using System.Diagnostics;

using Velnefen.Search.HtmlParser;


namespace Velnefen.Search.Hotel
{
	public class Tripadvisor : Search
	{
		public Tripadvisor() : base()
		{
			// Every relative href scraped below is appended to this prefix to form an absolute
			// URL.
			Site = "http://www.tripadvisor.jp";
			Xml = "Tripadvisor.xml";
			MaxDegreeOfParallelism = 128;
			// This default header, with only name_en and URL, is replaced by the category
			// constructor.
			_header = new List<string>()
				{ 
					"name_en", 
					"URL"
				};
		}

		/// <summary>
		/// Picks the column header by category["type"]: "hotel" and "restaurant" each get their own
		/// list, and any other value gets the list ending in genre. category["type"] must not be
		/// null, because Equals is called on it.
		/// </summary>
		public Tripadvisor(SiteCategory category)
			: this()
		{
			if (category["type"].Equals("hotel"))
			{
				_header = new List<string>()
				{ 
					"continent",
					"country",
					"area_1",
					"area_2",
					"area_3",
					"area_4",					
					"name_ja", 
                    "name_en", 
					"post_code",
					"address",
					"email",
					"home_page",
                    "phone_number",	
					"longitude",
					"latitude",
					"access",
					"nearest_station",
					"parking",
					"amenity",					
					"hotel_type",
					"fees",
					"star_rank",
					"URL"
				};
			}
			else if (category["type"].Equals("restaurant"))
			{
				_header = new List<string>()
				{ 
					"continent",
					"country",
					"area_1",
					"area_2",
					"area_3",
					"area_4",					
					"name_ja", 
                    "name_en", 
					"post_code",
					"address",
                    "phone_number",
					"home_page",
					"email",
					"fees",
					"cuisines",
					"good_for",
					"dining_options",	
					"longitude",
					"latitude",
					"URL"
				};
			}
			else
			{
				_header = new List<string>()
				{ 
					"continent",
					"country",
					"area_1",
					"area_2",
					"area_3",
					"area_4",					
					"name_ja", 
                    "name_en", 
					"post_code",
					"address",
                    "phone_number",
					"home_page",
					"email",		
					"fees",
					"genre",
					"longitude",
					"latitude",
					"URL"
				};
			}
		}

		/// <summary>
		/// Copies another search's main categories and then its sub categories into _Category as
		/// two arrays, in that order, on top of the default setup from the parameterless
		/// constructor.
		/// </summary>
		public Tripadvisor(Search search)
			: this()
		{
			// main
			List<SiteCategory> main = new List<SiteCategory>();
			foreach (SiteCategory cat in search.MainCategories)
			{
				main.Add(cat);
			}
			_Category.Add(main.ToArray());

			// sub
			List<SiteCategory> sub = new List<SiteCategory>();
			foreach (SiteCategory cat in search.SubCategories)
			{
				sub.Add(cat);
			}
			_Category.Add(sub.ToArray());
		}

		public override bool LoadCategory()
		{
			List<SiteCategory> _1stCategory = new List<SiteCategory>();

			try
			{
				HtmlDocument doc = this.htmldoc.Get("http://www.tripadvisor.jp/AllLocations-g1-Places-World.html", "UTF-8");
				if ((doc == null) || (doc.DocumentNode == null))
					throw new Exception();

				HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				HtmlNode catSpec = body.SelectSingleNode(".//p[@style = \"margin-top: 20px;\"]");
				if (catSpec != null)
				{
					// Keeps only the top-level links whose text contains one of two Japanese
					// keywords.
					var LocList = catSpec.SelectNodes("./a[@href]").Where((a) => a.InnerText.Contains("観光") || a.InnerText.Contains("レストラン"));

					double total = 0;

					// The degree of parallelism equals the number of matched links, so each
					// top-level link can run on its own worker.
					Parallel.ForEach(LocList.ToArray(), new ParallelOptions() { MaxDegreeOfParallelism = LocList.Count() }, (_a) =>
					{
						SiteCategory category = new SiteCategory(this._CategoryNodeDoc, "L0");
						category["name"] = Velnefen.Net.HtmlDoc.Decode(_a.InnerText);
						category["url"] = this.Site + _a.Attributes["href"].Value;

						HtmlDocument larea = this.htmldoc.Get(category["url"], "UTF-8");
						HtmlNode body2 = larea.DocumentNode.SelectSingleNode("//html[1]//body[1]");
						HtmlNode list = body2.SelectSingleNode(".//table[@style = \"width:100%; margin-top: 10px;\"]");
						if (list != null)
						{
							var _2ndCategory = list.SelectNodes(".//tr/td/a[@href]");

							Parallel.ForEach(_2ndCategory, new ParallelOptions() { MaxDegreeOfParallelism = this.MaxDegreeOfParallelism }, (_subA) =>
							{
								SiteCategory subcategory = new SiteCategory(this._CategoryNodeDoc, "L1");
								subcategory["name"] = Velnefen.Net.HtmlDoc.Decode(_subA.InnerText);
								subcategory["url"] = this.Site + _subA.Attributes["href"].Value;

								// Progress arithmetic: each area reports 100 divided by its page's
								// area count, and that share is divided again by the sub-link
								// count and the top-link count. Example: 2 top links with 5
								// sub-links each and 10 areas per sub-link gives 100/10/5/2 = 1
								// per report, so total reaches 100 after all 100 areas.
								List<SiteCategory> subareas = this._LoadCategoryArea(ref subcategory, 2, (delta) =>
								{
									// progress event									
									lock (this._myLock)
									{
										// Many threads add to total at once, so the addition is
										// done under _myLock.
										total += delta / _2ndCategory.Count() / LocList.Count();
									}

									this.ProgressChanged(total);
								});
								foreach (SiteCategory subb in subareas)
								{
									subcategory.AppendChild(subb);
								}

								// Several subcategory workers append to the same parent node, so
								// the parent itself is used as the lock.
								lock (category)
								{
									category.AppendChild(subcategory);
								}

							});

							// A top-level category is kept only if its page contained the area
							// table.
							lock (_1stCategory)
							{
								_1stCategory.Add(category);
							}
						}
					});
				}
			}
			catch (Exception)
			{
			}

			// Parallel completion order is not fixed, so sorting by name gives a stable order.
			// This also runs after a swallowed exception, on whatever was collected.
			_1stCategory.Sort(CompareByCategoryName);
			this._Category.Add(_1stCategory.ToArray());

			// XML export happens only when the setting string is exactly "True".
			if(_setting["Tripadvisor", "Xml"].Equals("True"))
				this.CategoryExportXml(Xml);

			return true;
		}

		/// <summary>
		/// Returns the child areas of site as nodes tagged "L" plus level. site is passed by ref so
		/// that isEndBranch can rewrite its url and count when the page has no area table.
		/// </summary>
		private List<SiteCategory> _LoadCategoryArea(ref SiteCategory site, int level, Action<double> report = null)
		{
			var Areas = new List<SiteCategory>();

			try
			{
				HtmlDocument doc = this.htmldoc.Get(site["url"], "UTF-8");
				if ((doc == null) || (doc.DocumentNode == null))
					throw new Exception();

				HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				HtmlNode list = body.SelectSingleNode(".//table[@style = \"width:100%; margin-top: 10px;\"]");
				if (list != null)
				{
					var AreaList = list.SelectNodes(".//tr/td/a[@href]");

					// Runs at half the parallelism because this is already called from inside two
					// nested parallel loops.
					Parallel.ForEach(AreaList, new ParallelOptions() { MaxDegreeOfParallelism = MaxDegreeOfParallelism / 2 }, (_a) =>
					{
						SiteCategory category = new SiteCategory(this._CategoryNodeDoc, "L" + level);
						category["name"] = Velnefen.Net.HtmlDoc.Decode(_a.InnerText);
						category["url"] = this.Site + _a.Attributes["href"].Value;

						if (report != null)
							report(100.0 / AreaList.Count());

						lock (Areas)
						{
							Areas.Add(category);
						}
					});

					// Requests a generation-0 collection after each area page is processed.
					GC.Collect(0);
				}
				else // (list == null)	处理提前到达根部
				{
					// When there is no area table, the returned list stays empty, and site may be
					// redirected to its parent page by isEndBranch.
					isEndBranch(ref site);
				}
			}
			catch (Exception)
			{
			}

			Areas.Sort(CompareByCategoryName);
			return Areas;
		}

		/// <summary>
		/// Follows the h1 link to the parent-level page. If that page has no geo_entry div, it is
		/// treated as a listing page: site takes its pgCount bold text as count and its URL, and
		/// the method returns true. In every other case, including exceptions, site is left
		/// unchanged and the method returns false.
		/// </summary>
		private bool isEndBranch(ref SiteCategory site) // 检查并整理国家、城市级别
		{
			string url = string.Empty;

			try
			{
				HtmlDocument doc = this.htmldoc.Get(site["url"], "UTF-8");
				if ((doc == null) || (doc.DocumentNode == null))
					throw new Exception();

				HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				// 父级地域
				HtmlNode upCty = body.SelectSingleNode(".//h1/a[@href]");
				if (upCty != null)
				{
					url = Site + upCty.Attributes["href"].Value;

					doc = this.htmldoc.Get(url, "UTF-8");
					body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
					if (body.SelectNodes(".//div[@class =\"geo_entry\"]") == null)
					{
						HtmlNode num = body.SelectSingleNode(".//span[@class = \"pgCount\"]");
						if (num != null && num.SelectSingleNode("./b") != null)
							site["count"]
							= num.SelectSingleNode("./b").InnerText;

						site["url"] = url;
						return true;
					}
				}
			}
			catch (Exception)
			{
			}

			return false;
		}

		/// <summary>
		/// Reads the total from pgCount's &lt;b&gt; text and the page size from its &lt;i&gt; text;
		/// TryParse leaves 0 when the text is not a number. If the count is still 0, both values
		/// become the number of listing divs. Example: no pgCount and 30 listing divs returns 30
		/// with numberPerPage set to 30.
		/// </summary>
		private int GetResultNum(HtmlNode body, out int numberPerPage)
		{
			int count = 0;
			numberPerPage = 0;

			HtmlNode num = body.SelectSingleNode(".//span[@class = \"pgCount\"]");
			if (num != null && num.SelectSingleNode("./b") != null)
			{
				int.TryParse(
					num.SelectSingleNode("./b").InnerText
					, out count);
				int.TryParse(
					num.SelectSingleNode("./i").InnerText
					, out numberPerPage);
			}

			if (count == 0 && body.SelectNodes(".//div[starts-with(@class,\"listing\")]") != null)
				count = numberPerPage = body.SelectNodes(
					".//div[starts-with(@class,\"listing\")]")
					.Count;

			return count;
		}

		/// <summary>
		/// Recursive descent. If the page has an area table, each link is scraped directly when it
		/// is an end branch and otherwise goes back through Scrap. Without a table, the category
		/// itself is scraped only if isEndBranch accepts it. Results from all workers are merged
		/// under a lock, in no fixed order.
		/// </summary>
		public override List<Record> Scrap(SiteCategory category)
		{
			List<Record> cumulateResult = new List<Record>();

			try
			{
				HtmlDocument doc = this.htmldoc.Get(category["url"], "UTF-8");
				if ((doc == null) || (doc.DocumentNode == null))
					throw new Exception();

				HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

				HtmlNode list = body.SelectSingleNode(".//table[@style = \"width:100%; margin-top: 10px;\"]");
				if (list != null)
				{
					var list2nd = list.SelectNodes(".//tr/td/a[@href]");

					Parallel.ForEach(list2nd, new ParallelOptions() { MaxDegreeOfParallelism = MaxDegreeOfParallelism / 2 }, (_a) =>
					{
						// These child nodes only carry name and url for the recursion; nothing
						// here appends them to the category tree.
						SiteCategory category2nd = new SiteCategory(this._CategoryNodeDoc, "L0");
						category2nd["name"] = Velnefen.Net.HtmlDoc.Decode(_a.InnerText);
						category2nd["url"] = this.Site + _a.Attributes["href"].Value;

						List<Record> found;
						// A true result has already replaced category2nd's url with the parent
						// listing page, and that page is the one _scrapOneCategory fetches.
						if (this.isEndBranch(ref category2nd))
							found = this._scrapOneCategory(category2nd);
						else
							found = this.Scrap(category2nd);

						lock (cumulateResult)
						{
							cumulateResult.AddRange(found);
						}
					});

					GC.Collect(0);
				}
				else if (this.isEndBranch(ref category))
					cumulateResult.AddRange(this._scrapOneCategory(category));
			}
			catch (Exception)
			{
			}

			return cumulateResult;
		}

		/// <summary>
		/// Only the single page at category's url is read. Records are selected from any element
		/// whose class starts with "listing", which is a wider match than the div-only fallback in
		/// GetResultNum.
		/// </summary>
		private List<Record> _scrapOneCategory(SiteCategory category)
		{
			var list = new List<Record>();

			try
			{
				HtmlDocument doc = this.htmldoc.Get(category["url"], "UTF-8");
				if ((doc == null) || (doc.DocumentNode == null))
					throw new Exception();

				HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

				int PerPage = 0;
				int num = this.GetResultNum(body, out PerPage);
				if (PerPage > 0 && num > 0)
				{
					var records = body.SelectNodes(".//*[starts-with(@class,\"listing\")]");

					Parallel.ForEach(records, new ParallelOptions() { MaxDegreeOfParallelism = MaxDegreeOfParallelism }, (data) =>
					{
						using (TripadvisorRecord record = new TripadvisorRecord(this))
						{
							// A record is kept only if GetBrief succeeds. RefreshDetails runs
							// next, but its result is not checked before the record is stored and
							// progress is reported.
							if (record.GetBrief(data))
							{
								record.RefreshDetails();
								lock (list)
								{
									list.Add(record);
								}

								this.ProgressChanged(new SearchEventArgs() { Product = record });
							}
						}
					});
				}
			}
			catch (Exception)
			{
			}

			return list;
		}
	}

	class TripadvisorRecord : Record
	{
		private string longitude;
		private string latitude;
		/// <summary>
		/// Holds the English-language version of this listing; its Name becomes this record's
		/// name_en.
		/// </summary>
		private TripadvisorRecord enRecord;
		/// <summary>
		/// Sent as the referer when the detail page is fetched. It stays empty for records built
		/// from listing nodes.
		/// </summary>
		private string _referer = string.Empty;

		public TripadvisorRecord(ISearch engine) : base(engine) { }
		/// <summary>
		/// Builds the English copy: the link comes from the hreflang URL, and the referer is the
		/// page where that URL was found.
		/// </summary>
		public TripadvisorRecord(ISearch engine, Uri uri, string refer) : base(engine)
		{
			this._link = uri.AbsoluteUri;
			this._referer = refer;
		}

		public override bool GetBrief(HtmlNode node)
		{
			// Handles two listing layouts: first an anchor inside the "quality easyClear" div,
			// then a "details " anchor paired with a title div. If neither is found, _link and
			// _name keep their previous values, and base.GetBrief decides the result.
			HtmlNode nameAndLink = node.SelectSingleNode(".//div[@class =\"quality easyClear\"]/a[@href]");
			if (nameAndLink != null)
			{
				this._link = Engine.Site + Velnefen.Net.HtmlDoc.Decode(nameAndLink.Attributes["href"].Value);
				this._name = Velnefen.Net.HtmlDoc.Decode(nameAndLink.InnerText.Trim());
			}
			else
			{
				HtmlNode link = node.SelectSingleNode(".//a[@class = \"details \"]");
				HtmlNode name = node.SelectSingleNode(".//div[starts-with(@class , \"title\")]");
				if ((link != null) && (name != null))
				{
					this._link = Engine.Site + Velnefen.Net.HtmlDoc.Decode(link.Attributes["href"].Value);
					this._name = Velnefen.Net.HtmlDoc.Decode(name.InnerText);
				}
			}
				
			return base.GetBrief(node);
		}

		public override bool RefreshDetails()
		{
			bool success = false;

			try
			{
				HtmlDocument doc = this.htmldoc.GetAutoEncodingOff(_link, "UTF-8", this._referer);
				if ((doc == null) || (doc.DocumentNode == null))
					throw new Exception();

				// The English copy runs this same check against its own link, so the nested fetch
				// stops once a link contains the .com host.
				if (!_link.Contains("http://www.tripadvisor.com/"))
				{
					HtmlNode head = doc.DocumentNode.SelectSingleNode("//html[1]//head[1]");
					HtmlNode enLink = head.SelectSingleNode(".//link[@hreflang = \"en\"]");
					if (enLink != null)
					{
						enRecord = new TripadvisorRecord(this.Engine, new Uri(enLink.Attributes["href"].Value), this._link);
						enRecord.RefreshDetails();
						this._info["name_en"] = enRecord.Name;
					}
				}

				HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");

				HtmlNode nameH1 = body.SelectSingleNode(".//div[@id = \"headingWrapper\"]/h1");
				if (nameH1 != null)
					this._name = Velnefen.Net.HtmlDoc.Decode(nameH1.InnerText.Trim());

				// 大洲 国 地区
				var geo = body.SelectNodes(".//div[@itemscope]");
				// Up to six itemscope span texts fill continent through area_4, in order. Example:
				// three breadcrumbs set continent, country and area_1, and leave area_2 through
				// area_4 as "".
				string[] areaInfo = new string[6];
				if (geo != null)
				{
					int order = 0;
					foreach (var area in geo.Select((i) => i.SelectSingleNode(".//span")))
					{
						areaInfo[order++] = Velnefen.Net.HtmlDoc.Decode(area.InnerText);
						if (order >= 6)
							break;
					}
					this._info["continent"] = areaInfo[0] != null ? areaInfo[0] : "";
					this._info["country"] = areaInfo[1] != null ? areaInfo[1] : "";
					this._info["area_1"] = areaInfo[2] != null ? areaInfo[2] : "";
					this._info["area_2"] = areaInfo[3] != null ? areaInfo[3] : "";
					this._info["area_3"] = areaInfo[4] != null ? areaInfo[4] : "";
					this._info["area_4"] = areaInfo[5] != null ? areaInfo[5] : "";
				}

				// 邮编
				HtmlNode postCode = body.SelectSingleNode(".//span[@class = \"postal-code\"]");
				if (postCode != null)
					this._info["post_code"] = Velnefen.Net.HtmlDoc.Decode(postCode.InnerText);

				// 片区
				HtmlNode address = body.SelectSingleNode(".//span[@class = \"format_address\"]");
				if (address != null)
				{
					this._info["address"] = Velnefen.Net.HtmlDoc.Decode(address.InnerText);
					// Removes the postal code text from the address so it is not stored twice.
					if (!this._info["post_code"].Equals(""))
						this._info["address"] = this._info["address"].Replace(this._info["post_code"], "");
				}

				// 电话
				HtmlNode phoneNumber = body.SelectSingleNode(".//div[contains(@class , \"greenPhone\")]");
				if ((phoneNumber != null) && (phoneNumber.ParentNode.SelectSingleNode(".//div[@class = \"fl\"]") != null))
					this._info["phone_number"] = Velnefen.Net.HtmlDoc.Decode(phoneNumber.ParentNode.SelectSingleNode(".//div[@class = \"fl\"]").InnerText);

				// 邮箱
				HtmlNode email = body.SelectSingleNode(".//div[contains(@class , \"greenEmail\")]");
				if ((email != null) && (email.ParentNode.SelectSingleNode(".//div[@class = \"taLnk hvrIE6 fl\"]") != null))
				{
					// Matches a single-quoted token with exactly one @ in the onclick handler,
					// then trims off the quotes.
					Regex eaddress = new Regex(@"\'[^@\']*@[^@\']*\'");
					Match emails = eaddress.Match(email.ParentNode.SelectSingleNode(".//div[@class = \"taLnk hvrIE6 fl\"]").Attributes["onclick"].Value);
					if (emails.Success)
						this._info["email"] = emails.Value.Trim(new char[]{'\''});
				}

				// Genre
				var lists = body.SelectNodes(".//div[@class = \"listing_details\"]/div[@class = \"detail\"]");
				if (lists != null)
				{
					// Looks for the detail row whose bold label equals the Japanese genre label
					// and takes the text of the node that follows it.
					foreach (var type in lists.Select((i) => i.SelectSingleNode("./b")))
						if (type.InnerText.Equals("ジャンル:"))
							this._info["genre"] = Velnefen.Net.HtmlDoc.Decode(type.NextSibling.InnerText.Trim());
				}

				HtmlNode gps = body.SelectSingleNode(".//div[@class = \"js_floatContent\"]");
				if (gps != null)
				{
					// Matches "lat: " followed by digits, dots or minus signs. Example: "lat:
					// 35.68," becomes "35.68". The fields keep their earlier value, null at first,
					// when a pattern does not match.
					Regex regLat = new Regex(@"lat: [0-9\.\-]*");
					Match lat = regLat.Match(gps.SelectSingleNode("./script").InnerText);
					if (lat.Success)
						latitude = lat.Value.Replace("lat:", "").Trim();
					Regex regLon = new Regex(@"lng: [0-9\.\-]*");
					Match lon = regLon.Match(gps.SelectSingleNode("./script").InnerText);
					if (lon.Success)
						longitude = lon.Value.Replace("lng:", "").Trim();

					this._info["latitude"] = latitude;
					this._info["longitude"] = longitude;
				}

				// Success is reported only when every step finishes without an exception. On
				// failure, the link is written to the trace under the category "Check".
				success = true;
			}
			catch (Exception)
			{
				Trace.WriteLine(_link, "Check");
			}

			return success;
		}

		/// <summary>
		/// Copies the display name and link into name_ja and URL so that the base dictionary
		/// includes them.
		/// </summary>
		public override bool GetExtendedInfo(out IDictionary<string, string> reference)
		{
			this._info["name_ja"] = _name;
			this._info["URL"] = _link;

			return base.GetExtendedInfo(out reference);
		}
	}
}
