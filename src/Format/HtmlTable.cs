/*
 * Gathers HTML fragments into a fixed grid of col × row cells and renders them as one HTML table.
 * Add wraps each fragment in a numbered div until Capacity cells are held. Pull lays the cells out
 * row by row, returns the markup and empties the list, so the next batch is numbered from 1 again.
 * Format is virtual and picks a per-record helper by Formats value; subclasses override it.
 */
namespace Velnefen.Format
{
   using Velnefen.Search;
   using System;
   using System.Collections.Generic;
   using System.Linq;
   using System.Text;
   using System.Xml;

   public class HtmlTable
   {
      /// <summary>
      /// Number of cells, col × row; this is 20 with the default 5 × 4 grid.
      /// </summary>
      private int _capacity;
      protected List<string> _Array;
      private static int _DefaultCol = 5;
      private static int _DefaultRow = 4;
      private int _col = HtmlTable._DefaultCol;
       private int _row = HtmlTable._DefaultRow;
       private XmlDocument _NodeDoc = new XmlDocument();

      public HtmlTable()
      {
         XmlDeclaration xmldecl = _NodeDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
         _NodeDoc.AppendChild(xmldecl);
         _Array = new List<string>(this._col * _row);
         _capacity = this._col * _row;
      }

      /// <summary>
      /// this() runs first and sizes the list for the defaults, and the body then replaces the list
      /// and capacity; for example, 3 × 2 gives a Capacity of 6.
      /// </summary>
      public HtmlTable(int col, int row) : this()
      {
         this._col = col;
         this._row = row;
         this._Array = new List<string>(this._col * _row);
         _capacity = col * row;
      }

      public int Capacity
      {
         get { return _capacity; }
      }

      public virtual bool isFull
      {
         get
         {
            // Only non-null entries are counted, and Add never stores null, so this is the number
            // of cells added.
            int row_size = _Array.Count(i => i != null);
            if (row_size < this.Capacity)
               return false;

            return true;
         }
      }

      public virtual bool Add(string formated_string)
      {
         int row_size = this._Array.Count(i => i != null);
         if (row_size >= this.Capacity)
            return false;

         StringBuilder post_item = new StringBuilder();
         // Ids start at 1: the first cell after an empty list or a Pull gets Top_1, and the fifth
         // gets Top_5.
         post_item.Append(string.Format(@"<div id=""Top_{0}"">", (row_size + 1)));
         post_item.Append(formated_string);
         post_item.Append(@"</div>");
         this._Array.Add(post_item.ToString());
         return true;
      }

      private string FormatImageNamePrice(Record product)
      {
         string result = string.Empty;
         if (!product.RefreshDetails())
            return result;

         return result;
      }
      private string FormatImageNamePriceRank(Record product)
      {
         string result = string.Empty;
         if (!product.RefreshDetails())
            return result;

         return result;
      }
      public virtual string Format(Record product, Formats format = Formats.ImageNamePrice)
      {
         string result = string.Empty;
         switch (format)
         {
            case Formats.ImageNamePriceRank:
               result = FormatImageNamePriceRank(product);
               break;
            case Formats.ImageNamePrice:
            // Any other Formats value falls back to the ImageNamePrice helper.
            default:
               result = FormatImageNamePrice(product);
               break;
         }

         return result;
      }

      public string Pull()
      {
         string[] cells = this._Array.ToArray();
         StringBuilder html = new StringBuilder();
         html.Append(@"<table border='1px' cellpadding='5' cellspacing='0' ");
         html.Append(@"style='border: solid 1px Pink; font-size: small;'>");

         // Cells are read row-major at index y × col + x; with 5 columns, row 1, column 2 is index
         // 7. Every slot up to Capacity is read, so the table should be full (isFull) before Pull.
         for (int y = 0; y < this._row; y++)
         {
            html.Append(@"<tr align='left' valign='top'>");
            for (int x = 0; x < this._col; x++)
            {
               html.Append(@"<td align='left' valign='top'>");
               html.Append(cells[y * this._col + x]);
               html.Append(@"</td>");
            }
            html.Append(@"</tr>");
         }
         html.Append(@"</table>");
         // Clearing after rendering lets the next batch start again at Top_1.
         this._Array.Clear();
         return html.ToString();
      }
   }
}
