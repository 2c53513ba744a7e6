using System;
using System.Collections.Generic;
using Velnefen.Net;
using Velnefen.Search.HtmlParser;

namespace Velnefen.Search.Rakuten
{
	/// <summary>
	/// One product of a rakuten.com search result: the brief comes from the result item, the
	/// featured code from the product page, read in the engine's encoding.
	/// </summary>
	public class RakutenRecord : Record
	{
		/// <summary>
		/// Where the item's title link, its price and the product page's code are; RakutenJpRecord
		/// sets its site's.
		/// </summary>
		protected string _titleXPath = ".//div[@class = \"productTitle\"]/a[@href]";
		protected string _priceXPath = ".//*[@class = \"productPrice\"]";
		protected string _codeXPath = ".//span[@itemprop = \"sku\"]";

		#region Constructor
		public RakutenRecord(ISearch engine) : base(engine)
		{
		}

		public RakutenRecord(ISearch engine, string category) : this(engine)
		{
			_category = category;
		}
		#endregion

		/// <summary>
		/// Reads name, link and price of one result item (div.gridItemContainer or td.searchList);
		/// a link relative to the site gets the site in front.
		/// </summary>
		public override bool GetBrief(HtmlNode node)
		{
			try
			{
				HtmlNode a = node.SelectSingleNode(_titleXPath);
				if (a != null)
				{
					_name = HtmlDoc.Decode(a.InnerText).Trim();
					_link = HtmlDoc.Decode(a.Attributes["href"].Value);
					if (_link.StartsWith("/"))
					{
						_link = Engine.Site + _link;
					}
				}
				HtmlNode price = node.SelectSingleNode(_priceXPath);
				if (price != null)
				{
					_price = HtmlDoc.Decode(price.InnerText).Trim();
				}
			}
			catch (Exception) { }
			return base.GetBrief(node);
		}

		/// <summary>
		/// Reads the product page; false when it can't be had.
		/// </summary>
		public override bool RefreshDetails()
		{
			try
			{
				HtmlDocument doc = htmldoc.Get(_link, Engine.Encoding);
				if (doc == null || doc.DocumentNode == null) { return false; }
				HtmlNode body = doc.DocumentNode.SelectSingleNode("//html[1]//body[1]");
				HtmlNode code = body.SelectSingleNode(_codeXPath);
				if (code != null)
				{
					ID[Code.OTHER] = HtmlDoc.Decode(code.InnerText).Trim();
				}
				return true;
			}
			catch (Exception) { }
			return false;
		}

		public override bool GetExtendedInfo(out IDictionary<string, string> reference)
		{
			_info["Featured Code"] = ID[Code.OTHER];
			_info["Name"] = _name;
			_info["URL"] = _link;
			return base.GetExtendedInfo(out reference);
		}
	}
}
