namespace Velnefen.IO
{
   /// <summary>
   /// Where rows of records go; Export writes them to a CSV.
   /// </summary>
   public interface IExport
   {
      string ToCSV { get; set; }
      void Do(string[] data);
   }

   /// <summary>
   /// A CSV file that can't be opened or written; Message says why.
   /// </summary>
   public class CsvException : System.Exception
   {
      public new string Message { get; set; } = string.Empty;
   }
}
