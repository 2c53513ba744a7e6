namespace Velnefen.Search.HtmlParser
{
    /// <summary>
    /// Discriminator for MixedCodeDocumentFragment
    /// </summary>
    public enum MixedCodeDocumentFragmentType
    {
        /// <summary>
        /// Code is 0, so it is the default for an unset fragment type.
        /// </summary>
        Code,
        Text
    }
}
