namespace Velnefen.Search.Translation
{
    /// <summary>
    /// Definition of translation
    /// </summary>
    internal interface ITranslator
    {
        /// <summary>
        /// Get the content of the Name property
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Get or set the content of the Priority property
        /// </summary>
        int Priority { get; set; }
        /// <summary>
        /// Counter is settable alongside Priority and has no contract stated in this interface.
        /// Each implementer and caller decides what it counts, so check them before relying on its
        /// value.
        /// </summary>
        int Counter { get; set; }

        /// <summary>
        /// True if this translator is available, otherwise false
        /// </summary>
        bool Accessibility { get; }

        /// <summary>
        /// Get the content of the Domain property
        /// </summary>
        string Domain { get; }

        /// <summary>
        /// Check if this translator inllegal for the language
        /// </summary>
        /// <param name="from">From language</param>
        /// <param name="to">To language</param>
        /// <returns>True if this translator legal</returns>
        bool ICanTrans(string from, string to);

        /// <summary>
        /// This is function for translating language.
        /// </summary>
        /// <param name="input">Input Text</param>
        /// <param name="from">From languate</param>
        /// <param name="to">To language</param>
        /// <returns></returns>
        string TranslateText(string input, string from, string to);
    }
}
