/*
 * Starts the proxy on the given port and keeps the process alive.
 */
using System;
using System.Threading;

namespace Velnefen.Stubs
{
    /// <summary>Runs the stand-in sites: Sites.exe PORT [FOLDER]; FOLDER defaults to the executable's own folder.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Sites.exe PORT [FOLDER]");
                return 2;
            }
            string folder = args.Length > 1 ? args[1] : AppDomain.CurrentDomain.BaseDirectory;
            SiteServer server = new SiteServer(folder, int.Parse(args[0]));
            server.Start();
            Console.WriteLine("Sites: proxy on 127.0.0.1:{0}, pages from {1}", server.Port, folder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
