// Stand-in for the web sites the scrapers read: an HTTP proxy serving hand-written pages.
//
// The folder given to SiteServer holds one subfolder per site host (www.example.com/, ...), each with
// its page files and an index.txt. Every line of index.txt that is not empty and does not start
// with # is one route, its fields separated by spaces or tabs (so no field may contain one):
//
//     METHOD URL FILE [CHARSET] [body=PART]      answer 200 with FILE (a path relative to index.txt)
//     METHOD URL -> LOCATION [STATUS]            answer STATUS (301, 302, 303 or 307; default 302) with
//                                                Location: LOCATION as written (it may be relative)
//
// URL is full (http://host/path?query; https:// is taken as http://) and matches as a prefix of the
// requested URL, either as the client sent it (percent-encoded) or percent-decoded (as UTF-8, or as
// CHARSET when given). Among the lines of the request's method (HEAD uses the GET lines) whose
// body=PART, if any, is contained in the request body (raw or decoded likewise), the longest URL wins;
// no match answers 404. Pages are stored in UTF-8; text is sent re-encoded in CHARSET (default UTF-8)
// with "; charset=CHARSET" in its Content-Type, images and unknown types as they are; the type follows
// the extension. E.g.:  GET http://www.example.com/search?q=日本語 search.html Shift_JIS
//                       POST http://www.example.com/post post.html body=name=
// Connections are kept alive until the client closes them or sends Connection: close.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Velnefen.Stubs
{
    /// <summary>
    /// The stand-in sites as an HTTP proxy on 127.0.0.1 (point the client's WebProxy at it); each
    /// request and its answer are written to Console.Out. Port is the one listened on once started.
    /// </summary>
    public class SiteServer : IDisposable
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".xml", "text/xml" }, { ".txt", "text/plain" },
            { ".js", "application/javascript" }, { ".json", "application/json" }, { ".css", "text/css" },
            { ".jpg", "image/jpeg" }, { ".png", "image/png" }, { ".gif", "image/gif" },
        };

        private static readonly string[] Redirects = { "301 Moved Permanently", "302 Found", "303 See Other", "307 Temporary Redirect" };

        private readonly List<Route> _routes = new List<Route>();
        private readonly TcpListener _listener;
        private volatile bool _running;

        /// <summary>Reads every FOLDER/*/index.txt; a bad line or a missing file throws here. Port 0 takes a free port.</summary>
        public SiteServer(string folder, int port)
        {
            foreach (string index in Directory.GetDirectories(folder).Select(d => Path.Combine(d, "index.txt")).Where(File.Exists))
            {
                string[] lines = File.ReadAllLines(index, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Trim().Length > 0 && !lines[i].TrimStart().StartsWith("#"))
                    {
                        _routes.Add(Route.Parse(lines[i], Path.GetDirectoryName(index), index + ":" + (i + 1)));
                    }
                }
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
            Port = port;
        }

        public int Port { get; private set; }

        public void Start()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _running = true;
            new Thread(Accept) { IsBackground = true, Name = "SiteServer" }.Start();
        }

        public void Dispose()
        {
            _running = false;
            _listener.Stop();
        }

        private void Accept()
        {
            while (_running)
            {
                try
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Handle(client)) { IsBackground = true }.Start();
                }
                catch (Exception e)
                {
                    if (_running)
                    {
                        Console.WriteLine("SiteServer: accept failed: " + e.Message);
                    }
                }
            }
        }

        /// <summary>Answers the requests of one connection until the client closes it or asks to.</summary>
        private void Handle(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    stream.ReadTimeout = 30000;
                    while (Answer(stream))
                    {
                    }
                }
                catch (Exception e)
                {
                    // Never let a failure escape the thread: it would end the whole process, a test run included.
                    Console.WriteLine("SiteServer: dropped a connection: " + e.Message);
                }
            }
        }

        /// <summary>Answers one request; false where the connection is to be closed.</summary>
        private bool Answer(NetworkStream stream)
        {
            string head = ReadHead(stream);
            if (head == null)
            {
                return false;
            }
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1).Where(l => l.IndexOf(':') > 0))
            {
                headers[line.Substring(0, line.IndexOf(':')).Trim()] = line.Substring(line.IndexOf(':') + 1).Trim();
            }
            byte[] body = new byte[headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
            if (headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            for (int read = 0, n; read < body.Length; read += n)
            {
                if ((n = stream.Read(body, read, body.Length - read)) == 0)
                {
                    throw new EndOfStreamException();
                }
            }
            string method = first[0].ToUpperInvariant();
            string url = Route.Normalize(first[1].StartsWith("/") ? "http://" + (headers.TryGetValue("Host", out string host) ? host : "localhost") + first[1] : first[1]);
            Route route = _routes.Where(r => r.Matches(method == "HEAD" ? "GET" : method, url, Encoding.UTF8.GetString(body)))
                .OrderByDescending(r => r.Url.Length).FirstOrDefault();
            string status = "200 OK", header;
            byte[] content = new byte[0];
            if (route == null)
            {
                status = "404 Not Found";
                header = "Content-Type: text/plain; charset=utf-8";
                content = Encoding.UTF8.GetBytes("No page for " + url + "\n");
            }
            else if (route.Location != null)
            {
                status = route.Status;
                header = "Location: " + route.Location;
            }
            else
            {
                header = "Content-Type: " + route.ContentType;
                content = route.Content();
            }
            bool close = lines.Skip(1).Any(l => l.StartsWith("Connection: close", StringComparison.OrdinalIgnoreCase) || l.StartsWith("Proxy-Connection: close", StringComparison.OrdinalIgnoreCase));
            Write(stream, "HTTP/1.1 " + status + (close ? "\r\nConnection: close\r\n" : "\r\nConnection: keep-alive\r\n") + header + "\r\nContent-Length: " + content.Length + "\r\n\r\n");
            if (method != "HEAD")
            {
                stream.Write(content, 0, content.Length);
            }
            Console.WriteLine("{0} {1} -> {2}{3}", method, url, status, route == null ? "" : " " + (route.Location ?? route.Name));
            return !close;
        }

        /// <summary>The request line and headers, up to the empty line (exclusive); null where the client closed first.</summary>
        private static string ReadHead(Stream stream)
        {
            var bytes = new List<byte>();
            while (bytes.Count < 4 || bytes[bytes.Count - 1] != '\n' || bytes[bytes.Count - 2] != '\r' || bytes[bytes.Count - 3] != '\n')
            {
                int b = stream.ReadByte();
                if (b < 0 && bytes.Count == 0)
                {
                    return null;
                }
                if (b < 0)
                {
                    throw new EndOfStreamException("connection closed before the end of the headers");
                }
                bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray(), 0, bytes.Count - 4);
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>One line of an index.txt.</summary>
        private class Route
        {
            public string Method, Url, FilePath, Name, Location, Body, ContentType;
            public string Status = "302 Found";
            public Encoding Charset;
            public bool IsText;

            public static Route Parse(string line, string folder, string where)
            {
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                Route r = new Route { Method = f[0].ToUpperInvariant(), Url = f.Length > 2 ? Normalize(f[1]) : null };
                if ((f.Length == 4 || f.Length == 5) && f[2] == "->")
                {
                    r.Location = f[3];
                    if (f.Length == 5 && (r.Status = Redirects.FirstOrDefault(s => s.StartsWith(f[4] + " "))) == null)
                    {
                        throw new FormatException(where + ": not a redirect status: " + f[4]);
                    }
                    return r;
                }
                if (f.Length < 3 || f.Length > 5 || f[2] == "->")
                {
                    throw new FormatException(where + ": expected METHOD URL FILE [CHARSET] [body=PART] or METHOD URL -> LOCATION [STATUS]");
                }
                r.FilePath = Path.Combine(folder, f[2]);
                r.Name = Path.GetFileName(folder) + "/" + f[2];
                if (!File.Exists(r.FilePath))
                {
                    throw new FileNotFoundException(where + ": no file " + r.FilePath, r.FilePath);
                }
                r.ContentType = Types.TryGetValue(Path.GetExtension(f[2]), out string type) ? type : "application/octet-stream";
                r.IsText = r.ContentType.StartsWith("text/") || r.ContentType.StartsWith("application/j");
                string charset = "utf-8";
                foreach (string extra in f.Skip(3))
                {
                    if (extra.StartsWith("body="))
                    {
                        r.Body = extra.Substring(5);
                    }
                    else
                    {
                        try
                        {
                            r.Charset = Encoding.GetEncoding(extra);
                        }
                        catch (ArgumentException)
                        {
                            throw new FormatException(where + ": unknown charset " + extra);
                        }
                        charset = extra;
                    }
                }
                r.ContentType += r.IsText ? "; charset=" + charset : "";
                return r;
            }

            /// <summary>https:// as http://, host lower case without a default port, at least "/" for a path.</summary>
            public static string Normalize(string url)
            {
                string rest = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url.Substring(8)
                    : url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? url.Substring(7) : url;
                int slash = rest.IndexOf('/') < 0 ? rest.Length : rest.IndexOf('/');
                string host = rest.Substring(0, slash).ToLowerInvariant();
                host = host.EndsWith(":80") ? host.Substring(0, host.Length - 3) : host.EndsWith(":443") ? host.Substring(0, host.Length - 4) : host;
                return "http://" + host + (slash < rest.Length ? rest.Substring(slash) : "/");
            }

            public bool Matches(string method, string url, string body)
            {
                return Method == method && Forms(url).Any(u => u.StartsWith(Url, StringComparison.Ordinal))
                    && (Body == null || Forms(body).Any(b => b.Contains(Body)));
            }

            public byte[] Content()
            {
                return IsText ? (Charset ?? new UTF8Encoding(false)).GetBytes(File.ReadAllText(FilePath, Encoding.UTF8)) : File.ReadAllBytes(FilePath);
            }

            /// <summary>The text as sent, and percent-decoded as UTF-8 and as the line's charset.</summary>
            private IEnumerable<string> Forms(string text)
            {
                return new[] { text, Decode(text, Encoding.UTF8), Decode(text, Charset ?? Encoding.UTF8) };
            }

            private static string Decode(string text, Encoding encoding)
            {
                StringBuilder result = new StringBuilder();
                List<byte> bytes = new List<byte>();
                for (int i = 0; i <= text.Length; i++)
                {
                    if (i + 2 < text.Length && text[i] == '%' && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                    {
                        bytes.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                        i += 2;
                        continue;
                    }
                    result.Append(encoding.GetString(bytes.ToArray()));
                    bytes.Clear();
                    if (i < text.Length)
                    {
                        result.Append(text[i]);
                    }
                }
                return result.ToString();
            }
        }
    }
}
