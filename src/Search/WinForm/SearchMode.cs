namespace Velnefen.Search.WinForm
{
    ///<summary>
    ///搜索模式下有以下两种形式: 
    ///1、关键词搜索
    ///2、店铺搜索
    ///</summary>
    public enum SearchMode
    {
        /// <summary>
        /// Keywords is 0 and the default, matching the first mode, keyword search. Seller is the
        /// second, shop search.
        /// </summary>
        Keywords,
        Seller
    }
}
