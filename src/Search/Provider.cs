namespace Velnefen.Search
{
    /// <summary>
    /// A shop or seller that offers a product. Level 1 offers it new, 2 used.
    /// </summary>
    public class Provider
    {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Price { get; set; } = string.Empty;
        public string Condition { get; set; } = string.Empty;
        public string Stock { get; set; } = string.Empty;
        public int Level { get; set; } = 1;
        public bool FeaturedMerchant { get; set; }
    }

    /// <summary>
    /// The offers of one product in numbers: how many new and used, and the lowest prices.
    /// </summary>
    public class ProviderSummary
    {
        public int NewNumber { get; set; }
        public int UsedNumber { get; set; }
        public string NewLowestPrice { get; set; } = string.Empty;
        public string UsedLowestPrice { get; set; } = string.Empty;
        public string UsedCondition { get; set; } = string.Empty;
    }
}
