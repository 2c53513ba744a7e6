/*
 * Holds an in-memory 43-column CSV with no backing file.
 */
namespace Velnefen.IO.ColorMe
{
   public class ColorMeCsv
   {
      CSV _csv = new CSV(43, 0, string.Empty, true);

      public ColorMeCsv()
      {
      }
   }
}
