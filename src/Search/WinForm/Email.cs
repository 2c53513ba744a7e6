/*
 * Sends mail through one SMTP account. The constructor fixes the host, the port and the sender,
 * and builds credentials only when a user is given. Send puts the sender on the caller's message,
 * makes sure the recipient is on it, and hands it to a new SmtpClient that is disposed after each
 * send.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;

namespace Velnefen.Search.WinForm
{
    /// <summary>
    /// An SMTP account: the server, the sender and its credentials.
    /// </summary>
    public class Email
    {
        public Email(string host, int port, string sender, string user = "", string password = "")
        {
            Host = host;
            Port = port;
            Sender = sender;
            // With an empty user, Credentials stays null and Send connects without authenticating.
            if (user.Length > 0)
                Credentials = new NetworkCredential(user, password);
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
        public string Sender { get; private set; }
        public NetworkCredential Credentials { get; private set; }
        public bool EnableSsl { get; set; }

        /// <summary>
        /// Sends the message to the address from this account's sender; false where it fails.
        /// </summary>
        public bool Send(string to, MailMessage message)
        {
            try
            {
                message.From = new MailAddress(Sender);
                // The address is added only when the message does not already list it, so sending
                // the same message again to the same address does not duplicate it.
                if (!message.To.Any(a => a.Address == to))
                    message.To.Add(to);
                using (SmtpClient client = new SmtpClient(Host, Port))
                {
                    client.EnableSsl = EnableSsl;
                    if (Credentials != null)
                        client.Credentials = Credentials;
                    client.Send(message);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
