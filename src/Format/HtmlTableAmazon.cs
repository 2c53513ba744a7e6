/*
 * Renders products as embedded iframe widgets inside the base class's grid. The widget URL is
 * _baseFormat filled with a partner tag taken from the product's AssociatedUri and with the
 * product's ASIN. A product that lacks either one yields an empty string. Add(Record) formats with
 * the ImageNamePrice layout and stores the result in the same numbered div wrapper as the base
 * Add, so Pull renders both kinds alike.
 */
namespace Velnefen.Format
{
   using Velnefen.Search;
   using System;
   using System.Linq;
   using System.Text;
   using System.Text.RegularExpressions;

   public class HtmlTableAmazon : Velnefen.Format.HtmlTable
   {
      /// <summary>
      /// {0} takes the partner tag and {1} takes the ASIN.
      /// </summary>
      private string _baseFormat = @"http://rcm.amazon.com/e/cm?lt1=_blank&bc1=000000&IS2=1&nou=1&bg1=FFFFFF&fc1=000000&lc1=0000FF&t={0}&o=1&p=8&l=as1&m=amazon&f=ifr&ref=tf_til&asins={1}";
      public HtmlTableAmazon()
         : base()
      {
      }

      /// <summary>
      /// These private helpers hide the base class's helpers and are reached only through the
      /// Format override and Add here.
      /// </summary>
      private string FormatImageNamePrice(Record product)
      {
         if (product.ID[Code.ASIN].Length == 0)
            return string.Empty;

         // The match runs from tag= up to the next & or the end of the string; for example,
         // ?tag=xyz&k=1 gives xyz once tag= is removed.
         var reg = new Regex(@"tag=[^&]*");
         var match = reg.Match(product.AssociatedUri);
         if (!match.Success)
            return string.Empty;

         var partnerid = match.Value.Replace("tag=", "");
         var widgetUrl = string.Format(_baseFormat, partnerid, product.ID[Code.ASIN]);

         var html = new StringBuilder();
         html.Append(string.Format(@"<iframe src=""{0}"" style=""width:120px;height:240px;"" scrolling=""no"" marginwidth=""0"" marginheight=""0"" frameborder=""0"">", widgetUrl));
         html.Append(@"</iframe>");
         return html.ToString();
      }
      private string FormatImageNamePriceRank(Record product)
      {
         if (product.ID[Code.ASIN].Length == 0)
            return string.Empty;

         var reg = new Regex(@"tag=[^&]*");
         var match = reg.Match(product.AssociatedUri);
         if (!match.Success)
            return string.Empty;

         var partnerid = match.Value.Replace("tag=", "");
         var widgetUrl = string.Format(_baseFormat, partnerid, product.ID[Code.ASIN]);

         var html = new StringBuilder();
         // Unlike the plain layout, the iframe and the optional rank heading share one wrapping
         // div.
         html.Append(@"<div>");
         html.Append(string.Format(@"<iframe src=""{0}"" style=""width:120px;height:240px;"" scrolling=""no"" marginwidth=""0"" marginheight=""0"" frameborder=""0"">", widgetUrl));
         html.Append(@"</iframe>");
         // The rank heading is added only when Rank is non-empty.
         if (product.Rank.Length > 0)
         {
            html.Append(@"<span>");
            html.Append(string.Format(@"<h2>{0}</h2>", product.Rank));
            html.Append(@"</span>");
         }
         html.Append(@"</div>");
         return html.ToString();
      }
      public override string Format(Record product, Formats format = Formats.ImageNamePrice)
      {
         string result = string.Empty;
         switch (format)
         {
            case Formats.ImageNamePriceRank:
               result = FormatImageNamePriceRank(product);
               break;
            case Formats.ImageNamePrice:
            default:
               result = FormatImageNamePrice(product);
               break;
         }

         return result;
      }

      /// <summary>
      /// Returns false when the grid is already at Capacity or when the product yields no markup,
      /// so nothing is stored for a product without an ASIN or a tag.
      /// </summary>
      public bool Add(Record product)
      {
         int row_size = this._Array.Count(i => i != null);
         if (row_size >= this.Capacity)
            return false;

         string format_string = FormatImageNamePrice(product);
         if (format_string.Length == 0)
            return false;

         StringBuilder post_item = new StringBuilder();
         post_item.Append(string.Format(@"<div id=""Top_{0}"">", (row_size + 1)));
         post_item.Append(format_string);
         post_item.Append(@"</div>");
         this._Array.Add(post_item.ToString());
         return true;
      }
   }
}
