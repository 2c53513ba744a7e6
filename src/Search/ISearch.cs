using System;
using System.Collections.Generic;

namespace Velnefen.Search
{
    /// <summary>
    /// What callers use of a search engine; Search implements it.
    /// </summary>
    public interface ISearch
    {
        string Site { get; }
        string Encoding { get; }
        List<string> RecordColumn { get; }
        SiteCategory[] MainCategories { get; }
        SiteCategory[] SubCategories { get; }
        SearchStatus Status { get; }
        event EventHandler OnProgressChanged;
        List<Record> Do(Condition cond);
        bool DoAsync(Condition cond);
        bool GetProductDetails(ref Record prod);
    }

    /// <summary>
    /// A product record; Record implements it.
    /// </summary>
    public interface IRecord
    {
        string Name { get; }
        string Price { get; }
        string Uri { get; }
        bool RefreshDetails();
    }
}
