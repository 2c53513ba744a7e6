namespace Velnefen.Blog
{
   /// <summary>
   /// A blog that takes posts; Blog posts them by mail.
   /// </summary>
   public interface IBlog
   {
      bool Post(string title, string emailBody);
   }
}
