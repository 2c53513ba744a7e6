using System.Xml;

namespace Velnefen.Search.Ikea
{
    /// <summary>
    /// 在庫照会の回答で availability の子ノード 1 つ、つまり 1 店舗の在庫です。
    /// e.g. &lt;localStore buCode="…"&gt;&lt;stock&gt;&lt;availableStock/&gt;&lt;inStockProbabilityCode/&gt;&lt;/stock&gt;&lt;/localStore&gt;
    /// </summary>
    public class IkeaStock
    {
        private string _BuCode;                     // 店舗コード
        private string _AvailableStock;             // 在庫数
        private string _InStockProbabilityCode;     // 在庫の確度

        /// <summary>
        /// IkeaStock クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="node">availability の子ノード</param>
        public IkeaStock(XmlNode node)
        {
            _BuCode = node.Attributes["buCode"].Value.Trim();
            _AvailableStock = node.SelectSingleNode("stock/availableStock").InnerText.Trim();
            _InStockProbabilityCode = node.SelectSingleNode("stock/inStockProbabilityCode").InnerText.Trim();
        }

        /// <summary>
        /// 店舗コード
        /// </summary>
        public string BuCode
        {
            get { return _BuCode; }
        }

        /// <summary>
        /// 在庫数
        /// </summary>
        public string AvailableStock
        {
            get { return _AvailableStock; }
        }

        /// <summary>
        /// 在庫の確度 (HIGH, MEDIUM, LOW)
        /// </summary>
        public string InStockProbabilityCode
        {
            get { return _InStockProbabilityCode; }
        }
    }
}
