using System;
using System.Net;
using Velnefen.Stubs;

namespace Velnefen.Tests
{
    /// <summary>
    /// Starts stubs/Sites once for the test run on a free port and makes it the proxy of every
    /// WebRequest, so the library reaches the stand-in pages in place of the web sites.
    /// </summary>
    public static class Sites
    {
        private static readonly object _lock = new object();
        private static SiteServer _server;

        public static void Use()
        {
            lock (_lock)
            {
                if (_server != null)
                    return;
                _server = new SiteServer(AppDomain.CurrentDomain.BaseDirectory, 0);
                _server.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + _server.Port);
            }
        }
    }
}
