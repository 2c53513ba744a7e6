namespace Velnefen.Search.HtmlParser
{
    /// <summary>
    /// Node type.
    /// </summary>
    public enum HtmlNodeType
    {
        /// <summary>
        /// Document node.
        /// </summary>
        Document,
        /// <summary>
        /// Element node.
        /// </summary>
        Element,
        /// <summary>
        /// Comment node.
        /// </summary>
        Comment,
        /// <summary>
        /// Text node.
        /// </summary>
        Text
    }
}
