// Stand-in for the remote web servers the program talks to (its own site, update, licence,
// video and feed hosts). It listens on 127.0.0.1 as an HTTP proxy and answers for every host
// from handlers (IStandInHandler) and from the static files in catalog/<host>/<path>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebServer
{
    /// <summary>
    /// A small HTTP/1.1 proxy-style server: it takes absolute-form request lines
    /// ("GET http://host/path HTTP/1.1") and origin-form ones with a Host header, one request per
    /// connection (Connection: close, and Proxy-Connection: close for clients that see it as a proxy).
    /// </summary>
    public class StandInServer : IDisposable
    {
        private const int BUFFER_SIZE = 65536;
        private static readonly Dictionary<string, string> contentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".txt", "text/plain; charset=utf-8" }, { ".html", "text/html; charset=utf-8" }, { ".htm", "text/html; charset=utf-8" },
            { ".xml", "text/xml; charset=utf-8" }, { ".rss", "application/rss+xml; charset=utf-8" }, { ".json", "application/json; charset=utf-8" },
            { ".js", "application/javascript" }, { ".css", "text/css" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" },
            { ".png", "image/png" }, { ".gif", "image/gif" }, { ".flv", "video/x-flv" }, { ".mp4", "video/mp4" },
            { ".swf", "application/x-shockwave-flash" }, { ".wsdl", "text/xml; charset=utf-8" }
        };

        private readonly int requestedPort;
        private TcpListener listener;
        private Thread acceptThread;
        private List<IStandInHandler> handlers;
        private volatile bool running;

        /// <param name="port">Port on 127.0.0.1; 0 picks a free one (see <see cref="Port"/>).</param>
        /// <param name="catalogFolder">Folder holding catalog/&lt;host&gt;/...; null for the
        /// catalog copied beside this assembly.</param>
        public StandInServer(int port, string catalogFolder)
        {
            requestedPort = port;
            CatalogFolder = Path.GetFullPath(catalogFolder ?? DefaultCatalogFolder);
        }

        /// <summary>
        /// The catalog copied on build beside the assembly (its original place, not a shadow
        /// copy), else beside the application.
        /// </summary>
        public static string DefaultCatalogFolder
        {
            get
            {
                string beside = Path.Combine(Path.GetDirectoryName(new Uri(typeof(StandInServer).Assembly.CodeBase).LocalPath), "catalog");
                return Directory.Exists(beside) ? beside : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog");
            }
        }

        public string CatalogFolder { get; private set; }

        /// <summary>
        /// The port listened on (known after Start).
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Where one line per request is written; null for none.
        /// </summary>
        public TextWriter Log { get; set; }

        /// <summary>
        /// Starts listening on 127.0.0.1 and finds the handlers.
        /// </summary>
        public void Start()
        {
            handlers = typeof(StandInServer).Assembly.GetTypes()
                .Where(t => typeof(IStandInHandler).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .Select(t => (IStandInHandler)Activator.CreateInstance(t))
                .ToList();
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            running = true;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "StandInServer" };
            acceptThread.Start();
        }

        /// <summary>
        /// Stops listening. Requests in progress finish on their own.
        /// </summary>
        public void Stop()
        {
            running = false;
            if (listener != null)
            {
                listener.Stop();
            }
            if (acceptThread != null)
            {
                acceptThread.Join(5000);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Content type for a file name's extension (application/octet-stream when unknown).
        /// </summary>
        public static string GetContentType(string path)
        {
            string type;
            return contentTypes.TryGetValue(Path.GetExtension(path) ?? string.Empty, out type) ? type : "application/octet-stream";
        }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (!running)
                    {
                        return;
                    }
                    continue;
                }
                ThreadPool.QueueUserWorkItem(state => Serve((TcpClient)state), client);
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = 30000;
                    StandInRequest request;
                    StandInResponse response = new StandInResponse();
                    try
                    {
                        request = ReadRequest(stream);
                        if (request == null)
                        {
                            return;
                        }
                    }
                    catch (FormatException e)
                    {
                        response.StatusCode = 400;
                        response.SetText(e.Message);
                        WriteResponse(stream, null, response);
                        return;
                    }
                    Answer(request, response);
                    WriteResponse(stream, request, response);
                    Log?.WriteLine("{0} {1} -> {2}", request.Method, request.Url, response.StatusCode);
                }
                catch (Exception e)
                {
                    Log?.WriteLine("Connection failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Asks the handlers, then falls back to the catalog.
        /// </summary>
        private void Answer(StandInRequest request, StandInResponse response)
        {
            if (request.Method == "CONNECT")
            {
                response.StatusCode = 501;
                response.SetText("CONNECT (https) is not served by the stand-in");
                return;
            }
            try
            {
                foreach (IStandInHandler handler in handlers)
                {
                    if (handler.Handle(request, response))
                    {
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                response.Headers.Clear();
                response.SetText(e.ToString());
                return;
            }
            string file = MapToCatalog(request.Host, request.Path);
            if (file != null && Directory.Exists(file))
            {
                file = Path.Combine(file, "index.html");
            }
            if (file != null && File.Exists(file))
            {
                response.SetFile(file);
            }
            else
            {
                response.StatusCode = 404;
                response.SetText("Not found: " + request.Url);
            }
        }

        /// <summary>
        /// catalog/&lt;host&gt;/&lt;path&gt;, or null when the path leaves the host's folder.
        /// </summary>
        private string MapToCatalog(string host, string path)
        {
            if (string.IsNullOrEmpty(host) || host.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || host.StartsWith("."))
            {
                return null;
            }
            string root = Path.Combine(CatalogFolder, host);
            string full = Path.GetFullPath(Path.Combine(root, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
            return full == root || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
        }

        private StandInRequest ReadRequest(Stream stream)
        {
            List<byte> head = new List<byte>();
            int value;
            while (head.Count < 4 || !(head[head.Count - 4] == '\r' && head[head.Count - 3] == '\n' && head[head.Count - 2] == '\r' && head[head.Count - 1] == '\n'))
            {
                value = stream.ReadByte();
                if (value < 0)
                {
                    if (head.Count == 0)
                    {
                        return null;
                    }
                    throw new FormatException("Incomplete request head");
                }
                head.Add((byte)value);
                if (head.Count > 65536)
                {
                    throw new FormatException("Request head too long");
                }
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] parts = lines[0].Split(' ');
            if (parts.Length != 3 || !parts[2].StartsWith("HTTP/"))
            {
                throw new FormatException("Bad request line: " + lines[0]);
            }
            StandInRequest request = new StandInRequest { Method = parts[0].ToUpperInvariant(), CatalogFolder = CatalogFolder };
            foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            string target = parts[1];
            Uri uri;
            if (request.Method == "CONNECT")
            {
                target = "http://" + target + "/";
            }
            else if (!target.StartsWith("/"))
            {
                if (!Uri.TryCreate(target, UriKind.Absolute, out uri))
                {
                    throw new FormatException("Bad request target: " + target);
                }
            }
            else
            {
                string host;
                if (!request.Headers.TryGetValue("Host", out host) || host.Length == 0)
                {
                    throw new FormatException("No Host header");
                }
                target = "http://" + host + target;
            }
            if (!Uri.TryCreate(target, UriKind.Absolute, out uri))
            {
                throw new FormatException("Bad request target: " + target);
            }
            request.Host = uri.Host.ToLowerInvariant();
            request.Port = uri.Port;
            request.Path = Uri.UnescapeDataString(uri.AbsolutePath);
            request.Query = uri.Query.TrimStart('?');
            request.Url = uri.GetLeftPart(UriPartial.Path) + uri.Query;

            string expect;
            if (request.Headers.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] goOn = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(goOn, 0, goOn.Length);
            }
            string length, encoding;
            if (request.Headers.TryGetValue("Transfer-Encoding", out encoding) && encoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                request.Body = ReadChunked(stream);
            }
            else if (request.Headers.TryGetValue("Content-Length", out length))
            {
                request.Body = ReadExactly(stream, int.Parse(length, CultureInfo.InvariantCulture));
            }
            return request;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int got = stream.Read(data, read, count - read);
                if (got <= 0)
                {
                    throw new FormatException("Body shorter than Content-Length");
                }
                read += got;
            }
            return data;
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int value;
            while ((value = stream.ReadByte()) >= 0 && value != '\n')
            {
                if (value != '\r')
                {
                    line.Append((char)value);
                }
            }
            return line.ToString();
        }

        private static byte[] ReadChunked(Stream stream)
        {
            MemoryStream body = new MemoryStream();
            while (true)
            {
                string sizeLine = ReadLine(stream).Split(';')[0].Trim();
                int size = int.Parse(sizeLine, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                if (size == 0)
                {
                    while (ReadLine(stream).Length > 0)
                    {
                    }
                    return body.ToArray();
                }
                byte[] chunk = ReadExactly(stream, size);
                body.Write(chunk, 0, chunk.Length);
                ReadLine(stream);
            }
        }

        private static void WriteResponse(Stream stream, StandInRequest request, StandInResponse response)
        {
            long start = 0, length = response.Body.Length, total = length;
            FileStream file = null;
            try
            {
                if (response.FilePath != null)
                {
                    file = File.OpenRead(response.FilePath);
                    total = length = file.Length;
                    response.Headers["Accept-Ranges"] = "bytes";
                    string range;
                    if (request != null && response.StatusCode == 200 && request.Headers.TryGetValue("Range", out range))
                    {
                        if (ParseRange(range, total, out start, out length))
                        {
                            response.StatusCode = 206;
                            response.Headers["Content-Range"] = string.Format(CultureInfo.InvariantCulture, "bytes {0}-{1}/{2}", start, start + length - 1, total);
                        }
                        else
                        {
                            response.StatusCode = 416;
                            response.Headers["Content-Range"] = "bytes */" + total;
                            start = length = 0;
                        }
                    }
                }
                StringBuilder head = new StringBuilder();
                head.AppendFormat(CultureInfo.InvariantCulture, "HTTP/1.1 {0} {1}\r\n", response.StatusCode, Reason(response.StatusCode));
                head.AppendFormat("Content-Type: {0}\r\n", response.ContentType);
                head.AppendFormat(CultureInfo.InvariantCulture, "Content-Length: {0}\r\n", length);
                foreach (KeyValuePair<string, string> header in response.Headers)
                {
                    head.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
                }
                head.Append("Connection: close\r\nProxy-Connection: close\r\n\r\n");
                byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
                stream.Write(headBytes, 0, headBytes.Length);
                if (request != null && request.Method == "HEAD")
                {
                    return;
                }
                if (file == null)
                {
                    stream.Write(response.Body, 0, response.Body.Length);
                    return;
                }
                file.Seek(start, SeekOrigin.Begin);
                byte[] buffer = new byte[BUFFER_SIZE];
                while (length > 0)
                {
                    int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                    if (read <= 0)
                    {
                        break;
                    }
                    stream.Write(buffer, 0, read);
                    length -= read;
                }
            }
            finally
            {
                if (file != null)
                {
                    file.Dispose();
                }
                stream.Flush();
            }
        }

        /// <summary>
        /// One range "bytes=a-b", "bytes=a-" or "bytes=-n" within a file of total bytes.
        /// </summary>
        private static bool ParseRange(string range, long total, out long start, out long length)
        {
            start = length = 0;
            if (!range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || range.Contains(","))
            {
                return false;
            }
            string[] ends = range.Substring(6).Split('-');
            long first, last;
            if (ends.Length != 2)
            {
                return false;
            }
            if (ends[0].Trim().Length == 0)
            {
                if (!long.TryParse(ends[1], out last) || last <= 0)
                {
                    return false;
                }
                start = Math.Max(0, total - last);
                length = total - start;
                return length > 0;
            }
            if (!long.TryParse(ends[0], out first) || first >= total)
            {
                return false;
            }
            last = ends[1].Trim().Length == 0 ? total - 1 : (long.TryParse(ends[1], out last) ? Math.Min(last, total - 1) : -1);
            if (last < first)
            {
                return false;
            }
            start = first;
            length = last - first + 1;
            return true;
        }

        private static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 206: return "Partial Content";
                case 301: return "Moved Permanently";
                case 302: return "Found";
                case 304: return "Not Modified";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 416: return "Range Not Satisfiable";
                case 500: return "Internal Server Error";
                case 501: return "Not Implemented";
                default: return "Status " + status;
            }
        }
    }
}
