namespace Velnefen.Search.Rakuten
{
    /// <summary>
    /// Enum of areas on RakutenOptions.
    /// </summary>
    public enum RakutenArea
    {
        /// <summary>
        /// Rakuten Global Market
        /// </summary>
        Com,
        /// <summary>
        /// Rakuten Japan
        /// </summary>
        Jp
    }
}
