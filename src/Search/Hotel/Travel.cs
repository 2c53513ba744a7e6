/*
 * Crawls a travel site into a tree of SiteCategory nodes and scrapes listing pages into
 * TravelRecord results. LoadCategory builds a domestic root and an overseas root, each filled by
 * fetching a list page and crawling the linked pages with Parallel.ForEach. Every worker adds to a
 * shared list under a lock, and the list is sorted by name afterwards because completion order
 * varies. Country pages give the L2 leaves, and domestic hotel leaves are swapped for hotel-search
 * areas parsed from a script file that is loaded once. Scrap reads the result count and page size
 * from a category page, then fetches every result page in parallel. Fetch and parse failures are
 * swallowed, so callers get partial or empty lists rather than exceptions.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Velnefen.Search.HtmlParser;
using Velnefen.Net;
using System.Linq;
using System.Threading.Tasks;

namespace Velnefen.Search.Hotel
{
	public class Travel : Search
	{
		/// <summary>
		/// Hotel-search areas parsed by _LoadCategoryJpHotel; loaded lazily under _myLock on first
		/// use, then shared by all country crawls.
		/// </summary>
		private List<SiteCategory> _japanHotelList;

		public Travel () : base ()
		{
			Site = "http://4travel.jp";
			Xml = "4travel.xml";
			// Caps each Parallel loop in this class; nested loops each get their own cap of this
			// size.
			MaxDegreeOfParallelism = 16;
			_header = new List<string> () { "name", "URL" };
		}

		/// <summary>
		/// Picks CSV columns by the category's "type", which _LoadCategoryCountry sets from the
		/// link's class. "hotel" adds "district"; "restaurant" adds "fees" and "good_for" after
		/// "URL"; any other type gets the base list.
		/// </summary>
		public Travel(SiteCategory category) : this()
		{
			if(category["type"].Equals("hotel")){
				_header = new List<string> () { "continent", "country", "area_1", "area_2", "area_3", "area_4", "name", "name_en", "tag1", "tag2", "tag3", "tag4", "photo1", "photo2", "photo3", "photo4", "address", "district", "access", "latitude", "longitude", "home_page", "opening_hours", "close_day","URL"};
			}else if(category["type"].Equals("restaurant")){
				_header = new List<string> () { "continent", "country", "area_1", "area_2", "area_3", "area_4", "name", "name_en", "tag1", "tag2", "tag3", "tag4", "photo1", "photo2", "photo3", "photo4", "address", "access", "latitude", "longitude", "home_page", "opening_hours", "close_day", "URL", "fees", "good_for"};
			}else{
				_header = new List<string> () { "continent", "country", "area_1", "area_2", "area_3", "area_4", "name", "name_en", "tag1", "tag2", "tag3", "tag4", "photo1", "photo2", "photo3", "photo4", "address", "access", "latitude", "longitude", "home_page", "opening_hours", "close_day", "URL"};
			}
		}

		/// <summary>
		/// Copies another search's main and sub categories as the first and second levels of
		/// _Category, with no crawling.
		/// </summary>
		public Travel(Search search) : this()
		{
			List<SiteCategory> main = new List<SiteCategory> ();
			foreach (var category in search.MainCategories) {
				main.Add (category);
			}
			_Category.Add (main.ToArray ());

			List<SiteCategory> sub = new List<SiteCategory> ();
			foreach(var category in search.SubCategories){
				sub.Add(category);
			}
			_Category.Add (sub.ToArray ());
		}

		public override bool LoadCategory ()
		{
			List<SiteCategory> main = new List<SiteCategory> ();
			// The two L0 roots are built in order, with progress reported at 50 after the domestic
			// root and at 100 after the overseas root.
			SiteCategory japan = new SiteCategory (_CategoryNodeDoc, "L0");
			japan ["name"] = "日本";
			List<SiteCategory> subs = _LoadCategoryJp ();
			foreach (var i in subs)
				japan.AppendChild (i);
			main.Add (japan);

			ProgressChanged (50);

			SiteCategory oversea = new SiteCategory (_CategoryNodeDoc, "L0");
			oversea ["name"] = "海外";
			subs = _LoadCategoryOversea ();
			foreach (var i in subs)
				oversea.AppendChild (i);
			main.Add (oversea);
			_Category.Add (main.ToArray ());

			ProgressChanged (100);

			// Exports only when the site's "Xml" setting is exactly the string "True".
			if(_setting["4travel.jp", "Xml"].Equals("True")){
				CategoryExportXml(Xml);
			}
			return true;
		}

		private List<SiteCategory> _LoadCategoryJp ()
		{
			List<SiteCategory> _list = new List<SiteCategory> ();
			try {
				HtmlDocument doc = htmldoc.Get (Site, "UTF-8");
				if (doc == null || doc.DocumentNode == null) {
					throw new Exception ();
				}
				HtmlNode _body = doc.DocumentNode.SelectSingleNode ("//html[1]//body[1]");
				var _jpAreaNode = _body.SelectSingleNode(".//div[@class = \"area_domestic_all_link group\"]");
				if(_jpAreaNode != null){
					var _liNodes = _jpAreaNode.SelectNodes(".//li/a[@href]");

					ParallelOptions options = new ParallelOptions();
					options.MaxDegreeOfParallelism = MaxDegreeOfParallelism;
					Parallel.ForEach(_liNodes, options, (li) => {
						// Hotel links are skipped here; hotel entries come in through
						// _LoadCategoryCountry instead.
						if(li.Attributes["href"].Value.Contains("_hotel_")){
							return;
						}
						SiteCategory jp = new SiteCategory(_CategoryNodeDoc, "L1");
						jp["name"] = li.InnerText;
						jp["url"] = Site + li.Attributes["href"].Value;
						// Each area page is crawled by its own worker, and the result is added
						// under a lock because List does not support concurrent adds.
						List<SiteCategory> subs = _LoadCategoryCountry(jp, true);
						foreach(var i in subs)
							jp.AppendChild(i);
						lock (_list) {
							_list.Add(jp);
						}
					});
				}
			} catch (Exception) {
			}
			// Runs even after a failure, sorting whatever was collected.
			_list.Sort (CompareByCategoryName);
			return _list;
		}

		#region hotel page
		private List<SiteCategory> _LoadCategoryJpHotel ()
		{
			// Formatting "{0}" into itself keeps a placeholder for the area code, which is filled
			// later per area; the stay date is tomorrow, written as yyyy-MM-dd.
			string url = string.Format(@"http://4travel.jp/domestic/hotel_search/?t_code={0}&s_code=&stay_date={1}&stay_count=1&room_user_count=2&room_count=1&meal_flag=", "{0}", DateTime.Now.AddDays(1).Date.ToString("yyyy-MM-dd"));
			List<SiteCategory> _list = new List<SiteCategory> ();
			try{
				// The script is read as EUC-JP and scanned for each new AreaObject call with two
				// quoted arguments.
				string data = htmldoc.GetJavascript("http://img.4travel.jp/js/areadata.js", "EUC-JP");
				//new AreaObject('7f00000101liaics','yunotake');
				System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex ("new AreaObject\\(\\'[^\\']*\\',\\'[^\\']*\\'\\);");
				var matches = reg.Matches(data);
				if(matches.Count > 0){
					foreach(System.Text.RegularExpressions.Match d in matches){
						if(d.Success){
							// Splitting on quotes without empty entries gives five pieces (call
							// prefix, code, comma, name, closing), so part[1] is the code and
							// part[3] the name.
							string[] part = d.Value.Split(new string[] {"'"}, StringSplitOptions.RemoveEmptyEntries);
							SiteCategory cat = new SiteCategory(_CategoryNodeDoc, "L2");
							cat["name"] = part[3];
							cat["url"] = string.Format(url, part[1]);
							cat["nation"] = "jp";
							_list.Add(cat);
						}
					}
				}
			}catch(Exception){}
			_list.Sort (CompareByCategoryName);
			return _list;
		}
		#endregion

		private List<SiteCategory> _LoadCategoryCountry (SiteCategory site, bool japan)
		{
			List<SiteCategory> _list = new List<SiteCategory> ();
			try {
				HtmlDocument doc = htmldoc.Get (site["url"], "UTF-8");
				if (doc == null || doc.DocumentNode == null) {
					throw new Exception ();
				}
				HtmlNode _body = doc.DocumentNode.SelectSingleNode ("//html[1]//body[1]");
				var _naviNode = _body.SelectSingleNode(".//ul[@id =\"os_area_side_navi_lst1\"]");
				if(_naviNode != null){
					foreach(var li in _naviNode.SelectNodes("./li/a[@href]"))
					{
						// Only side-menu links with an image are taken, and the image's alt text
						// names the entry.
						if (li.SelectSingleNode ("./img") == null) {
							continue;
						}
						// The parent li's class minus its first four characters becomes the type;
						// for example, "abc_hotel" gives "hotel".
						var navi = li.ParentNode.Attributes["class"].Value.Substring(4);
						SiteCategory cat = new SiteCategory(_CategoryNodeDoc, "L2");
						cat["csvName"] = HtmlDoc.Decode(li.SelectSingleNode("./img").Attributes["alt"].Value);
						// The display name drops the parent's name from the alt text, so parent
						// "A" with alt "A hotels" gives "hotels"; csvName keeps the full alt.
						cat["name"] = cat["csvName"].Replace(site["name"], "").Trim();
						cat["url"] = Site + li.Attributes["href"].Value;
						cat["nation"] = japan ? "jp" : "";
						cat["type"] = navi;
						// A Japanese hotel entry is swapped for the matching hotel-search area,
						// which is loaded once and shared across threads; loading and renaming it
						// are locked.
						if(japan && li.SelectSingleNode("./img").Attributes["alt"].Value.Contains("ホテル")){
							lock (_myLock) {
								if(_japanHotelList == null){
									_japanHotelList = _LoadCategoryJpHotel();
								}
								// The first hotel area whose name contains the parent's name is
								// reused and renamed in place; when none matches, the page's own
								// entry is kept.
								var jp = _japanHotelList.FirstOrDefault(h => h["name"].Contains(site["name"]));
								if(jp != null){
									jp["name"] = cat["name"];
									jp["csvName"] = cat["csvName"];
									jp["type"] = navi;
									_list.Add(jp);
								}else{
									_list.Add(cat);
								}
							}
						}else{
							_list.Add(cat);
						}
					}
				}
			} catch (Exception) {
			}
			_list.Sort (CompareByCategoryName);
			return _list;
		}

		private List<SiteCategory> _LoadCategorySubcountry(SiteCategory site)
		{
			List<SiteCategory> _list = new List<SiteCategory> ();
			try{
				HtmlDocument doc = htmldoc.Get (site["url"], "UTF-8");
				if (doc == null || doc.DocumentNode == null) {
					throw new Exception ();
				}
				HtmlNode _body = doc.DocumentNode.SelectSingleNode ("//html[1]//body[1]");
				// Reads the first menu list on the page, and each link becomes an L3 entry with
				// the site prefix on its href.
				var _menuNode = _body.SelectSingleNode(".//ul[@class =\"menu_list\"][1]");
				if(_menuNode != null){
					foreach(HtmlNode li in _menuNode.SelectNodes("./li/a[@href]")){
						SiteCategory cat = new SiteCategory(_CategoryNodeDoc, "L3");
						cat["name"] = li.InnerText;
						cat["url"] = Site + li.Attributes["href"].Value;
						_list.Add(cat);
					}
				}
			}catch(Exception){}
			_list.Sort (CompareByCategoryName);
			return _list;
		}

		private List<SiteCategory> _LoadCategoryOversea ()
		{
			List<SiteCategory> _list = new List<SiteCategory> ();
			try {
				HtmlDocument doc = htmldoc.Get ("http://4travel.jp/os_area_top.html", "UTF-8");
				if (doc == null || doc.DocumentNode == null) {
					throw new Exception ();
				}
				HtmlNode _body = doc.DocumentNode.SelectSingleNode ("//html[1]//body[1]");
				HtmlNode _continentNode = _body.SelectSingleNode(".//ul[@class =\"list02\"]");
				if(_continentNode != null){
					var _liNodes = _continentNode.SelectNodes("./li/a");
					ParallelOptions options = new ParallelOptions();
					options.MaxDegreeOfParallelism = MaxDegreeOfParallelism;
					// Continents are crawled concurrently; their "temp" entries are only
					// containers and are not kept, so the result is a flat list of countries, each
					// tagged with its continent's name.
					Parallel.ForEach(_liNodes, options, (li) => {
						SiteCategory continent = new SiteCategory(_CategoryNodeDoc, "temp");
						continent ["name"] = li.InnerText;
						continent ["url"] = Site + li.Attributes["href"].Value;
						List<SiteCategory> subs = _LoadCategoryOverseaArea(continent);
						foreach(var i in subs){
							i["continent"] = continent["name"];
							lock (_list) {
								_list.Add(i);
							}
						}
					});
				}
			} catch (Exception) {
			}
			_list.Sort (CompareByCategoryName);
			return _list;
		}

		private List<SiteCategory> _LoadCategoryOverseaArea (SiteCategory site)
		{
			List<SiteCategory> _list = new List<SiteCategory> ();
			try {
				HtmlDocument doc = htmldoc.Get (site["url"], "UTF-8");
				if (doc == null || doc.DocumentNode == null) {
					throw new Exception ();
				}
				HtmlNode _body = doc.DocumentNode.SelectSingleNode ("//html[1]//body[1]");
				HtmlNode _naviNode = _body.SelectSingleNode(".//ul[@class =\"list02\"]");
				if(_naviNode != null){
					var _liNodes = _naviNode.SelectNodes("./li/a");
					ParallelOptions options = new ParallelOptions();
					options.MaxDegreeOfParallelism = MaxDegreeOfParallelism;
					Parallel.ForEach(_liNodes, options, (li) => {
						// Each country is an L1 whose L2 children come from _LoadCategoryCountry
						// with japan false, so their "nation" is empty and no hotel swap happens.
						SiteCategory country = new SiteCategory(_CategoryNodeDoc, "L1");
						country["name"] = li.InnerText;
						country["url"] = Site + li.Attributes["href"].Value;
						List<SiteCategory> subs = _LoadCategoryCountry(country, false);
						foreach(var i in subs){
							country.AppendChild(i);
						}
						lock (_list) {
							_list.Add(country);
						}
					});
				}
			} catch (Exception) {
			}
			_list.Sort (CompareByCategoryName);
			return _list;
		}

		private bool _GetResultNum (SiteCategory page, out int count, out int cntPerPage)
		{
			bool success = false;
			count = 0;
			cntPerPage = 0;
			try {
				HtmlDocument doc = htmldoc.Get (page["url"], "UTF-8");
				if (doc == null || doc.DocumentNode == null) {
					throw new Exception ();
				}
				HtmlNode _body = doc.DocumentNode.SelectSingleNode ("//html[1]//body[1]");
				// The third "num" span holds the total with commas removed, so "1,234" becomes
				// 1234; the second holds the count per page. Both must parse for the method to
				// return true.
				HtmlNode _numNode = _body.SelectSingleNode(".//p[@class = \"page_nav_num\"]");
				if(_numNode != null){
					success = int.TryParse(_numNode.SelectSingleNode("./span[@class = \"num\"][3]").InnerText.Replace(",",""), out count) &&
					int.TryParse(_numNode.SelectSingleNode("./span[@class = \"num\"][2]").InnerText, out cntPerPage);
				}
			} catch (Exception) {
			}
			return success;
		}

		public override List<Record> Scrap (SiteCategory category)
		{
			List<Record> _list = new List<Record> ();
			int num, cnt, pages;
			if (_GetResultNum (category, out num, out cnt)) {
				// Counts pages, adding one for a partial last page: 95 results at 20 per page give
				// 95 / 20 = 4, plus 1, so 5.
				if (num > cnt && num % cnt > 0) {
					pages = num / cnt + 1;
				} else {
					pages = num / cnt;
				}
			} else {
				return _list;
			}

			ParallelOptions options = new ParallelOptions();
			options.MaxDegreeOfParallelism = MaxDegreeOfParallelism;
			Parallel.For(0, pages, options, (page) => {
				// Page numbers sent are 1-based while the loop index starts at 0; the parameter is
				// joined with "&" if the URL already has a query, otherwise with "?".
				string link = category["url"].Contains("?") ? string.Format("{0}&page={1}", category["url"], page + 1) : string.Format("{0}?page={1}", category["url"], page + 1);
				try {
					HtmlDocument doc = htmldoc.Get (link, "UTF-8");
					if (doc == null || doc.DocumentNode == null) {
						throw new Exception ();
					}
					HtmlNode _body = doc.DocumentNode.SelectSingleNode ("//html[1]//body[1]");
					// Uses the "group" list items, or the "group shisetsu" ones when the page has
					// none of the first kind.
					HtmlNodeCollection lines = _body.SelectNodes(".//li[@class = \"group\"]") != null ? _body.SelectNodes(".//li[@class = \"group\"]") : _body.SelectNodes(".//li[@class = \"group shisetsu\"]");
					if (lines.Count > 0) {
						ParallelOptions opt = new ParallelOptions();
						// A cap of one runs the records within a page in order, while pages still
						// run in parallel.
						opt.MaxDegreeOfParallelism = 1;
						Parallel.ForEach(lines, opt, (li) => {
							// Each record is told whether the category's "nation" is "jp".
							using (TravelRecord record = new TravelRecord (this, category["nation"].Equals ("jp") ? true : false)) {
								// Only records whose brief parses are detailed, added and
								// reported; the result of RefreshDetails is not checked.
								if (record.GetBrief (li)) {
									record.RefreshDetails ();;
									lock (_list) {
										_list.Add (record);
									}
									ProgressChanged(new SearchEventArgs(){Product = record});
								}
							}
						});
					}
				} catch (Exception) {
				}
			});
			return _list;
		}
	}
}
