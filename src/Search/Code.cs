namespace Velnefen.Search
{
    /// <summary>
    /// The kinds of product code that Record.ID holds.
    /// </summary>
    public enum Code
    {
        ASIN,
        ISBN,
        EAN,
        UPC,
        OTHER
    }

    /// <summary>
    /// How HtmlTable lays out one record.
    /// </summary>
    public enum Formats
    {
        ImageNamePrice,
        ImageNamePriceRank
    }
}
