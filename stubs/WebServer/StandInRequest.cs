// Stand-in for the remote web servers the program talks to: one parsed HTTP request
// (part of the stand-in web server in stubs/WebServer).
using System;
using System.Collections.Generic;
using System.Text;

namespace WebServer
{
    /// <summary>
    /// An HTTP request as received by the stand-in server.
    /// </summary>
    public class StandInRequest
    {
        public StandInRequest()
        {
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Body = new byte[0];
        }

        /// <summary>
        /// "GET", "POST", "HEAD"...
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// Host name without port, lower case ("clipsaver.example").
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Port the client asked for (80 when none was given).
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Unescaped path, starting with "/".
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Query string without "?" ("" when none), still escaped.
        /// </summary>
        public string Query { get; set; }

        /// <summary>
        /// Request headers (case-insensitive names).
        /// </summary>
        public IDictionary<string, string> Headers { get; private set; }

        /// <summary>
        /// Request body (empty when none).
        /// </summary>
        public byte[] Body { get; set; }

        /// <summary>
        /// The body decoded as UTF-8.
        /// </summary>
        public string BodyText
        {
            get { return Encoding.UTF8.GetString(Body); }
        }

        /// <summary>
        /// The full URL ("http://host[:port]/path?query").
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Root of the catalog folder the server answers from.
        /// </summary>
        public string CatalogFolder { get; set; }

        /// <summary>
        /// The value of one query parameter (unescaped), or null.
        /// </summary>
        public string GetQueryValue(string name)
        {
            foreach (string pair in (Query ?? string.Empty).Split('&'))
            {
                int equals = pair.IndexOf('=');
                string key = Uri.UnescapeDataString((equals < 0 ? pair : pair.Substring(0, equals)).Replace('+', ' '));
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return equals < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
                }
            }
            return null;
        }
    }
}
