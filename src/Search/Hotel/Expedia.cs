/*
 * Builds a two-branch category tree for a hotel search site by scraping two listing pages.
 * LoadCategory creates two top-level L0 nodes. One is filled by _LoadCategoryJp from a prefecture
 * dropdown plus per-prefecture JSON held in hidden inputs. The other is filled by
 * _LoadCategoryOversea from a JSON object embedded in a page script. Each loader returns an empty
 * list on any failure and sorts its result by category name, and LoadCategory reports success only
 * when both lists are non-empty. The copy constructor skips scraping and reuses another search's
 * categories.
 */
using System;
using System.Web;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Velnefen.Search;
using Velnefen.Search.HtmlParser;
using Velnefen.Net;
using Json;

namespace Velnefen.Search.Hotel
{
    public class Expedia : Search
    {
        public Expedia() : base()
        {
            Site = "http://www.expedia.co.jp";
            Xml = "expedia.xml";
            MaxDegreeOfParallelism = 16;

            _header = new List<string>() { "Name", "URL" };
        }

        public Expedia(Search search) : this()
        {
            var main = new List<SiteCategory>();
            foreach (var item in search.MainCategories)
            {
                main.Add(item);
            }
            // Main categories are added first and sub categories second, each as its own array,
            // after the parameterless constructor has set the site settings.
            _Category.Add(main.ToArray());

            var sub = new List<SiteCategory>();
            foreach (var item in search.SubCategories)
            {
                sub.Add(item);
            }
            _Category.Add(sub.ToArray());
        }

        public override bool LoadCategory()
        {
            List<SiteCategory> main = new List<SiteCategory>();
            // Both roots are L0 nodes with fixed display names, and the loaded prefecture or
            // region nodes are appended under them as children.
            SiteCategory jp = new SiteCategory(_CategoryNodeDoc, "L0");
            jp["name"] = "日本";
            List<SiteCategory> jpHotels = _LoadCategoryJp();
            foreach (var item in jpHotels)
            {
                jp.AppendChild(item);
            }
            main.Add(jp);

            SiteCategory overseas = new SiteCategory(_CategoryNodeDoc, "L0");
            overseas["name"] = "海外";
            List<SiteCategory> overHotels = _LoadCategoryOversea();
            foreach (var item in overHotels)
            {
                overseas.AppendChild(item);
            }
            main.Add(overseas);

            // Only the main level is added here, and no sub-category array is appended.
            _Category.Add(main.ToArray());

            // Returns false if either loader came back empty, but the tree, including the empty
            // branch, has already been added.
            return jpHotels.Count > 0 && overHotels.Count > 0;
        }

        private List<SiteCategory> _LoadCategoryJp()
        {
            List<SiteCategory> hotels = new List<SiteCategory>();

            try
            {
                string loadUrl = "http://ryokan.expedia.co.jp";
                HtmlDocument doc = htmldoc.Get(loadUrl, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }

                HtmlNode html = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                // Reads the prefecture dropdown while skipping the option with value "0". For each
                // prefecture it looks up the hidden input op_<value>, whose value is HTML-encoded
                // JSON listing that prefecture's cities.
                HtmlNode prefecture = html.SelectSingleNode(".//select[@id = \"des-1\"]");
                if (prefecture != null)
                {
                    foreach (var option in prefecture.SelectNodes("./option[@value != \"0\"]"))
                    {
                        SiteCategory hotel = new SiteCategory(_CategoryNodeDoc, "L1");
                        hotel["name"] = HtmlDoc.Decode(option.InnerText);
                        hotel["value"] = option.Attributes["value"].Value;


                        HtmlNode sites = html.SelectSingleNode(string.Format(".//input[@id = \"op_{0}\" and @value]", hotel["value"]));
                        // A prefecture without its hidden input is left out of the result
                        // entirely.
                        if (sites != null)
                        {
                            string json = sites.Attributes["value"].Value;
                            IDictionary<string, object> dic = JsonParser.FromJson(HtmlDoc.Decode(json));
                            foreach (var list in dic.Values)
                            {
                                // Only values that parsed as JSON arrays are used, and other
                                // values in the object are ignored.
                                if (list is List<object>)
                                {
                                    List<object> datas = list as List<object>;
                                    foreach (var data in datas)
                                    {
                                        string city = data as string;
                                        // Each entry has the form "code:name". For example,
                                        // "123:Foo" becomes an L2 node named "Foo" with value
                                        // "123" and url loadUrl/avail/123. Entries that do not
                                        // split into exactly two non-empty parts are skipped.
                                        string[] columns = city.Split(new string[]{":"}, StringSplitOptions.RemoveEmptyEntries);
                                        if (columns.Length == 2)
                                        {
                                            SiteCategory item = new SiteCategory(_CategoryNodeDoc, "L2");
                                            item["name"] = columns[1];
                                            item["value"] = columns[0];
                                            item["url"] = string.Format("{0}/avail/{1}", loadUrl, item["value"]);
                                            hotel.AppendChild(item);
                                        }
                                    }
                                }
                            }
                            hotels.Add(hotel);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A page that fails part way gives no list rather than a partial one.
                hotels.Clear();
            }
            // Sorting happens after the catch, so a failed load still returns an empty list.
            hotels.Sort(CompareByCategoryName);
            return hotels;
        }

        private List<SiteCategory> _LoadCategoryOversea()
        {
            List<SiteCategory> hotels = new List<SiteCategory>();

            try
            {
                string loadUrl = "http://www.expedia.co.jp/overseas-hotel";
                HtmlDocument doc = htmldoc.Get(loadUrl, "UTF-8");
                if (doc == null || doc.DocumentNode == null)
                {
                    throw new Exception();
                }

                HtmlNode html = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
                HtmlNodeCollection scripts = doc.DocumentNode.SelectNodes(".//script[@type = \"text/javascript\"]");


                // Only scripts whose text contains the jpHotelDropDown declaration are parsed.
                foreach(var script in scripts.Where(i => i.InnerText.Contains("var jpHotelDropDown")))
                {
                    string json = script.InnerText.Trim("var jpHotelDropDown =".ToCharArray());
                    var obj = JsonParser.FromJson(json);
                    List<object> regions = _LoadCategoryOverseaJson(obj,"region");
                    // Regions are gathered from every "region" key at any depth. Entries whose
                    // airportCode is "Other" or "Default" are skipped.
                    foreach (IDictionary<string, object> region in regions)
                    {
                        //not to load otherwise and default.
                        if (!(region["airportCode"] as string).Equals("Other")
                            && !(region["airportCode"] as string).Equals("Default"))
                        {
                            SiteCategory hotel = new SiteCategory(_CategoryNodeDoc, "L1");
                            hotel["name"] = HtmlDoc.Decode(region["name"] as string);
                            hotel["airportCode"] = region["airportCode"] as string;

                            // Countries are searched only inside the current region and cities
                            // only inside the current country. This gives region L1, country L2
                            // and city L3 nodes.
                            List<object> countries = _LoadCategoryOverseaJson(region, "country");
                            foreach (IDictionary<string, object> country in countries)
                            {
                                SiteCategory item = new SiteCategory(_CategoryNodeDoc, "L2");
                                item["name"] = HtmlDoc.Decode(country["name"] as string);

                                List<object> cities = _LoadCategoryOverseaJson(country, "city");
                                foreach (IDictionary<string, object> city in cities)
                                {
                                    SiteCategory item2 = new SiteCategory(_CategoryNodeDoc, "L3");
                                    item2["name"] = HtmlDoc.Decode(city["name"] as string);
                                    item2["airportCode"] = city["airportCode"] as string;
                                    // Each city links to a hotel search that uses its airportCode
                                    // as the destination.
                                    item2["url"] = string.Format("http://www.expedia.co.jp/Hotel-Search?destination={0}", item2["airportCode"]);
                                    item.AppendChild(item2);
                                }
                                hotel.AppendChild(item);
                            }
                            hotels.Add(hotel);
                        }
                    }
                }

            }
            catch (Exception)
            {
                // A page that fails part way gives no list rather than a partial one.
                hotels.Clear();
            }
            hotels.Sort(CompareByCategoryName);
            return hotels;
        }

        /// <summary>
        /// Recursively find specific key objects.
        /// </summary>
        /// <param name="json"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private List<object> _LoadCategoryOverseaJson(IDictionary<string,object> json, string key)
        {
            // Walks the object depth-first. A matching key contributes its list items and is not
            // searched further. Other values are searched only when they are non-empty
            // dictionaries, so dictionaries nested inside lists are never reached. For example,
            // {"a":{"city":[x]},"city":[y]} gives x and y in enumeration order.
            List<object> result = new List<object>();
            foreach (var pair in json)
            {
                if (pair.Key.Equals(key))
                {
                    result.AddRange(pair.Value as List<object>);
                }
                else
                {
                    if (pair.Value is IDictionary<string, object>)
                    {
                        var sub = pair.Value as IDictionary<string, object>;
                        if (sub.Count > 0)
                        {
                            var lists = _LoadCategoryOverseaJson(sub, key);
                            result.AddRange(lists);
                        }
                    }
                }
            }
            return result;
        }
    }
}
