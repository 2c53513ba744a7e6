namespace Velnefen.Search.WinForm
{
    /// <summary>
    /// Usable choices of MessageBox for confirming the CategoryId, SubcategoryId, blah... blah...
    /// </summary>
    public enum ConfirmSelectedChoice
    {
        /// <summary>
        /// Use selectedSubcategories as targets.
        /// </summary>
        SelectedSubcategories,
        /// <summary>
        /// Use selectedCategories as targets.
        /// </summary>
        SelectedCategory,
        /// <summary>
        /// Use All categories.
        /// </summary>
        SelectedAll
    }
}
