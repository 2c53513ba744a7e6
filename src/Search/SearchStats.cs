namespace Velnefen.Search
{
    /// <summary>
    /// Status of the searching
    /// </summary>
    public enum SearchStats
    {
        /// <summary>
        /// Also named Uncompleted
        /// </summary>
        Busy,
        /// <summary>
        /// Also named Completed
        /// </summary>
        Idle
    }
}
