namespace Json
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Specifies the type of token.
    /// </summary>
    [ComVisible(true)]
    public enum JsonToken
    {
        /// <summary>
        /// No token type has been set.
        /// </summary>
        Unknown,
        /// <summary>
        /// A left brace character '{'.
        /// </summary>
        LeftBrace,
        /// <summary>
        /// A right brace character '}'.
        /// </summary>
        RightBrace,
        /// <summary>
        /// A colon character ':'.
        /// </summary>
        Colon,
        /// <summary>
        /// A comma character ','.
        /// </summary>
        Comma,
        /// <summary>
        /// A left bracket character '['.
        /// </summary>
        LeftBracket,
        /// <summary>
        /// A right bracket character ']'.
        /// </summary>
        RightBracket,
        /// <summary>
        /// A string delimited by quotes like this "foo bar".
        /// </summary>
        String,
        /// <summary>
        /// A number.
        /// </summary>
        Number,
        /// <summary>
        /// The word 'true'.
        /// </summary>
        True,
        /// <summary>
        /// The word 'false'.
        /// </summary>
        False,
        /// <summary>
        /// The word 'null'.
        /// </summary>
        Null
    }
}
