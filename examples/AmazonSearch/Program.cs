// A keyword search on Amazon (www.amazon.com): prints each record's columns.
// Usage: AmazonSearch.exe [keyword ...]   (the keywords default to "shoes")
using System;
using System.Collections.Generic;
using System.Linq;
using Velnefen.Search;
using Velnefen.Search.Amazon;

class Program
{
    static void Main(string[] args)
    {
        Amazon amazon = new Amazon(Nation.UnitedStates);
        // The command-line words, or the single keyword "shoes" when there are none, go to TopX as
        // a list together with 10, and each Record it yields is printed in turn.
        foreach (Record record in amazon.TopX(args.Length > 0 ? args.ToList() : new List<string> { "shoes" }, 10))
        {
            IDictionary<string, string> columns;
            record.GetExtendedInfo(out columns);
            Console.WriteLine(record.Name);
            Console.WriteLine("  Price: {0}  Stock: {1}  Images: {2}", record.Price, record.Stock, record.ImageLinks.Count);
            Console.WriteLine("  New: {0} from {1}  Used: {2} from {3}", record.Summary.NewNumber, record.Summary.NewLowestPrice,
                record.Summary.UsedNumber, record.Summary.UsedLowestPrice);
            // The indexer throws KeyNotFoundException if GetExtendedInfo left out a column that
            // RecordColumn names.
            foreach (string column in amazon.RecordColumn)
                Console.WriteLine("  {0}: {1}", column, columns[column]);
        }
    }
}
