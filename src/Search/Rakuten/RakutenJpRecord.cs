namespace Velnefen.Search.Rakuten
{
	/// <summary>
	/// One product of a rakuten.co.jp search result (the div whose class starts with
	/// "rsrSResultSect clfx", or div.proListItemCnt), carrying the category it was scraped from;
	/// the item page is read in the engine's encoding (EUC-JP).
	/// </summary>
	public class RakutenJpRecord : RakutenRecord
	{
		public RakutenJpRecord(ISearch engine, string category) : base(engine, category)
		{
			_titleXPath = ".//h2/a[@href] | .//div[@class = \"proListItemName\"]/a[@href]";
			_priceXPath = ".//*[@class = \"price\"]";
			_codeXPath = ".//span[@class = \"item_number\"]";
		}
	}
}
