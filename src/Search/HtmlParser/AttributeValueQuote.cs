namespace Velnefen.Search.HtmlParser
{
    /// <summary>
    /// Specifies the type of quote surrounding the attribute.
    /// </summary>
    public enum AttributeValueQuote
    {
        /// <summary>
        /// Single quote.
        /// </summary>
        SingleQuote,
        /// <summary>
        /// Double quote.
        /// </summary>
        DoubleQuote
    }
}
