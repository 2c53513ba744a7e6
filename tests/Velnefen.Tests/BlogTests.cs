/*
 * Sends a post through Blog.Post to a netDumbster SMTP server running in the test process and
 * checks the one mail it receives. A second test checks that Post answers false when nothing
 * listens on the port.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using netDumbster.smtp;
using Velnefen.Search.WinForm;
using Xunit;

namespace Velnefen.Tests
{
    public class BlogTests
    {
        [Fact]
        public void PostMailsTheHtmlBodyToTheBlogsAddress()
        {
            // Start() picks the port, which the Email is given so Post mails this local server;
            // disposing stops the server.
            using (SimpleSmtpServer server = SimpleSmtpServer.Start())
            {
                var blog = new Velnefen.Blog.Blog(new Email("127.0.0.1", server.Configuration.Port, "shop@example.com"), "post.abc@blog.example.com");
                Assert.True(blog.Post("New items", "<table><tr><td>Item 1</td><td>Item 2</td></tr></table>"));
                SmtpMessage mail = server.ReceivedEmail.Single();
                Assert.Equal("New items", mail.Subject);
                Assert.Equal(new[] { "post.abc@blog.example.com" }, mail.ToAddresses.Select(a => a.Address));
                Assert.Contains("Content-Type: text/html", mail.Data);
                Assert.Contains("<td>Item 1</td><td>Item 2</td>", mail.Data);
            }
        }

        [Fact]
        public void PostAnswersFalseWhereNoServerListens()
        {
            // Binding to port 0 lets the system pick a free port. Stopping the listener straight
            // away leaves that port closed, so the connection fails.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var blog = new Velnefen.Blog.Blog(new Email("127.0.0.1", port, "shop@example.com"), "post.abc@blog.example.com");
            // A failed send comes back as false rather than as an exception.
            Assert.False(blog.Post("New items", "<p>Item</p>"));
        }
    }
}
