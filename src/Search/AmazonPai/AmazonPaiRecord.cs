/*
 * Fills an AmazonRecord-based product from the Item element of a Product Advertising API XML
 * answer. GetBrief copies the ASIN, the ItemAttributes codes, title, brand and list price, the
 * sales rank, the large image URL and the offer summary into the base class's fields. Text turns
 * each missing element into an empty string, so the fields hold "" rather than null.
 */
using System.Xml;
using Velnefen.Search.Amazon;

namespace Velnefen.Search.AmazonPai
{
    /// <summary>
    /// A product of a Product Advertising API answer, filled from its Item element; the product
    /// page stays that of AmazonRecord.
    /// </summary>
    public class AmazonPaiRecord : AmazonRecord
    {
        public AmazonPaiRecord(ISearch engine, string detailPageUrl, Nation area)
            : base(engine, detailPageUrl, area)
        {
        }

        public override bool GetBrief(XmlNode item)
        {
            XmlNode attributes = item["ItemAttributes"];
            _id[Code.ASIN] = Text(item["ASIN"]);
            _id[Code.ISBN] = Text(attributes?["ISBN"]);
            _id[Code.EAN] = Text(attributes?["EAN"]);
            _id[Code.UPC] = Text(attributes?["UPC"]);
            _name = Text(attributes?["Title"]);
            _brand = Text(attributes?["Brand"]);
            _price = Text(attributes?["ListPrice"]?["FormattedPrice"]);
            _rank = Text(item["SalesRank"]);
            if (item["LargeImage"] != null)
            {
                _imageUri.Add(Text(item["LargeImage"]["URL"]));
            }

            XmlNode offers = item["OfferSummary"];
            if (offers != null)
            {
                int number;
                // A missing TotalNew or TotalUsed, or one that is not an integer, leaves the count
                // at 0.
                _summary.NewNumber = int.TryParse(Text(offers["TotalNew"]), out number) ? number : 0;
                _summary.UsedNumber = int.TryParse(Text(offers["TotalUsed"]), out number) ? number : 0;
                _summary.NewLowestPrice = Text(offers["LowestNewPrice"]?["FormattedPrice"]);
                _summary.UsedLowestPrice = Text(offers["LowestUsedPrice"]?["FormattedPrice"]);
            }
            // _link is never assigned in GetBrief, so success needs a title from this item and a
            // link the record already holds.
            return _name.Length != 0 && _link.Length != 0;
        }

        private static string Text(XmlNode node)
        {
            return node != null ? node.InnerText.Trim() : string.Empty;
        }
    }
}
