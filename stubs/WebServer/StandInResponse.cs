// Stand-in for the remote web servers the program talks to: one HTTP answer
// (part of the stand-in web server in stubs/WebServer).
using System;
using System.Collections.Generic;
using System.Text;

namespace WebServer
{
    /// <summary>
    /// The answer to a request: status, content type, extra headers and either a body or a file.
    /// </summary>
    public class StandInResponse
    {
        public StandInResponse()
        {
            StatusCode = 200;
            ContentType = "text/plain; charset=utf-8";
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Body = new byte[0];
        }

        public int StatusCode { get; set; }

        public string ContentType { get; set; }

        /// <summary>
        /// Extra headers (Location, Set-Cookie...).
        /// </summary>
        public IDictionary<string, string> Headers { get; private set; }

        /// <summary>
        /// The body, unless <see cref="FilePath"/> is set.
        /// </summary>
        public byte[] Body { get; set; }

        /// <summary>
        /// A file streamed as the body (byte ranges are honoured); null for <see cref="Body"/>.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Sets a text body (UTF-8) and its content type.
        /// </summary>
        public void SetText(string text, string contentType = "text/plain")
        {
            Body = Encoding.UTF8.GetBytes(text ?? string.Empty);
            ContentType = contentType + "; charset=utf-8";
            FilePath = null;
        }

        /// <summary>
        /// Answers with a file, its content type taken from the extension.
        /// </summary>
        public void SetFile(string path)
        {
            FilePath = path;
            ContentType = StandInServer.GetContentType(path);
        }
    }
}
