namespace Velnefen.Search.HtmlParser
{
    /// <summary>
    /// Code of error or warning.
    /// </summary>
    public enum HtmlParseErrorCode
    {
        /// <summary>
        /// Tag not closed.
        /// </summary>
        TagNotClosed,
        /// <summary>
        /// Tag not opened.
        /// </summary>
        TagNotOpened,
        /// <summary>
        /// Charset mismatch.
        /// </summary>
        CharsetMismatch,
        /// <summary>
        /// End tag not required.
        /// </summary>
        EndTagNotRequired,
        /// <summary>
        /// Invalid end tag.
        /// </summary>
        EndTagInvalidHere
    }
}
