namespace Velnefen.Search.HtmlParser
{
    using System;

    /// <summary>
    /// Element flags (CDATA, Empty, Closed, Overlap)
    /// </summary>
    [Flags]
    public enum HtmlElementFlag
    {
        /// <summary>
        /// Cdata element (CDATA)
        /// </summary>
        CData = 1,
        /// <summary>
        /// Empty element (EMPTY)
        /// </summary>
        Empty = 2,
        /// <summary>
        /// Element with optional closing tags (CLOSED)
        /// </summary>
        Closed = 4,
        /// <summary>
        /// Element which may overlap other (CANOVERLAP-OL)
        /// </summary>
        CanOverlap = 8
    }
}
