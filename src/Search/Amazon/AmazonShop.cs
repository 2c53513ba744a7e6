using System.Text.RegularExpressions;
using Velnefen.Net;
using Velnefen.Search.HtmlParser;

namespace Velnefen.Search.Amazon
{
    /// <summary>
    /// One offer of an offer-listing page (the div whose class holds olpOffer). Extract* read a
    /// seller named by a link, Get* a seller shown by its logo (Amazon itself), so one offer is
    /// taken by only one of them. Level stays 1 (new) unless the caller sets 2 (used). Stock is
    /// the offer's delivery text ("In Stock." / "在庫あり"), read with the condition.
    /// </summary>
    public class AmazonShop : Provider
    {
        /// <summary>
        /// The engine and the record whose offer this is; an offer is read from its own node alone.
        /// </summary>
        public AmazonShop(ISearch engine, Record owner)
        {
        }

        public bool ExtractName(HtmlNode offer)
        {
            HtmlNode a = offer.SelectSingleNode(".//h3[contains(@class, \"olpSellerName\")]//a");
            if (a == null)
                return false;
            Name = HtmlDoc.Decode(a.InnerText).Trim();
            return Name.Length > 0;
        }

        public bool ExtractPrice(HtmlNode offer)
        {
            HtmlNode price = offer.SelectSingleNode(".//span[contains(@class, \"olpOfferPrice\")]");
            if (price == null)
                return false;
            Price = HtmlDoc.Decode(price.InnerText).Trim();
            return Price.Length > 0;
        }

        public bool ExtractCondition(HtmlNode offer)
        {
            HtmlNode delivery = offer.SelectSingleNode(".//div[contains(@class, \"olpDeliveryColumn\")]");
            if (delivery != null)
                Stock = Regex.Replace(HtmlDoc.Decode(delivery.InnerText), @"\s+", " ").Trim();
            HtmlNode condition = offer.SelectSingleNode(".//*[contains(@class, \"olpCondition\")]");
            if (condition == null)
                return false;
            Condition = Regex.Replace(HtmlDoc.Decode(condition.InnerText), @"\s+", " ").Trim();
            return Condition.Length > 0;
        }

        public bool GetName(HtmlNode offer)
        {
            HtmlNode img = offer.SelectSingleNode(".//h3[contains(@class, \"olpSellerName\")]/img[@alt]");
            if (img == null)
                return false;
            Name = HtmlDoc.Decode(img.Attributes["alt"].Value).Trim();
            return Name.Length > 0;
        }

        public bool GetPrice(HtmlNode offer)
        {
            return ExtractPrice(offer);
        }

        public bool GetCondition(HtmlNode offer)
        {
            return ExtractCondition(offer);
        }
    }
}
