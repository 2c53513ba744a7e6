/*
 * Sends a blog post as an HTML mail: Post builds a MailMessage addressed to the stored address,
 * with the title as subject, and returns the result of the Email account's Send.
 */
using System.Windows.Forms;

namespace Velnefen.Blog
{
   using Velnefen.Search.WinForm;
   using System.Net.Mail;

   public class Blog : IBlog
   {
      private Email _account;
      private string _Address = string.Empty;
      public Blog(Email account)
      {
         this._account = account;
      }

      public Blog(Email account, string mailaddress)
         : this(account)
      {
         this._Address = mailaddress;
      }

      protected Email Account
      {
         get { return this._account; }
      }

      /// <summary>
      /// The address must come from the two-argument constructor, because the MailAddress
      /// constructor throws on an empty address.
      /// </summary>
      public virtual bool Post(string title, string emailBody = "It's a test mail")
      {
         MailMessage message = new MailMessage();
         message.To.Add(new MailAddress(_Address, "me"));
         message.Subject = title;
         message.Body = emailBody;
         message.IsBodyHtml = true;
         return this.Account.Send(_Address, message);
      }

   }
}
