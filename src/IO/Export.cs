/*
 * Passes each row given to Do on to the wrapped CSV, whose Add drops rows of the wrong width;
 * ToCSV only stores a string.
 */
namespace Velnefen.IO
{
   public class Export : IExport
   {
      private string _to;
      private CSV _csv;

      public Export(CSV csv)
      {
         _csv = csv;
      }
      #region IExport Members

      public virtual string ToCSV
      {
         set { this._to = value; }
         get { return this._to; }
      }

      public virtual void Do(string[] data)
      {
         this._csv.Add(data);
      }

      #endregion
   }

}
