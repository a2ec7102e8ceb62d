using System;
using System.IO;
using System.Net;
using System.Text;
using VD.Core.Settings;

namespace VD.Core
{
    /// <summary>
    /// Hands out protocol providers and web requests that use the program's proxy settings
    /// (ApplicationSettings.HttpProxyUse, HttpProxy, HttpPort, ProxyUser, ProxyPassword).
    /// </summary>
    public static class ProtocolProviderFactory
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Milliseconds a request may take.
        /// </summary>
        internal const int RequestTimeout = 30000;

        /// <summary>
        /// The provider for the URL's scheme (http, https).
        /// </summary>
        /// <exception cref="NotSupportedException">for any other scheme</exception>
        public static IProtocolProvider GetProvider(string url)
        {
            Uri uri;
            if (url == null || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
            {
                throw new ArgumentException("Not an absolute URL: " + url, "url");
            }
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                return new HttpProtocolProvider();
            }
            throw new NotSupportedException("No protocol provider for " + uri.Scheme);
        }

        /// <summary>
        /// An HTTP request for the URL with the program's proxy set (none set: the system default).
        /// </summary>
        public static HttpWebRequest CreateRequest(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            ApplicationSettings settings = ApplicationSettings.Instance;
            if (settings.HttpProxyUse && !string.IsNullOrEmpty(settings.HttpProxy))
            {
                int port;
                request.Proxy = CreateProxy(settings.HttpProxy, int.TryParse(settings.HttpPort, out port) ? port : (int?)null, settings.ProxyUser, settings.ProxyPassword);
            }
            // Not the default 2 per server (through a proxy, 2 in all): every download's segments
            // run at once, beside the title reads and the feed refreshes.
            request.ServicePoint.ConnectionLimit = int.MaxValue;
            request.Timeout = RequestTimeout;
            request.ReadWriteTimeout = RequestTimeout;
            request.UserAgent = "Mozilla/4.0 (compatible; TelmeLin)";
            return request;
        }

        /// <summary>
        /// A proxy at address ("host", "host:port" or "http://host:port"), the port overriding
        /// any port in the address, with credentials when a user is given.
        /// </summary>
        internal static WebProxy CreateProxy(string address, int? port, string user, string password)
        {
            UriBuilder builder = new UriBuilder(address.Contains("://") ? address.Trim() : "http://" + address.Trim());
            if (port.HasValue && port.Value > 0)
            {
                builder.Port = port.Value;
            }
            WebProxy proxy = new WebProxy(builder.Uri);
            if (!string.IsNullOrEmpty(user))
            {
                proxy.Credentials = new NetworkCredential(user, password);
            }
            logger.Trace("Proxy " + builder.Uri);
            return proxy;
        }

        /// <summary>
        /// Reads a whole response as text in its declared character set (UTF-8 when none).
        /// </summary>
        internal static string ReadText(HttpWebResponse response)
        {
            Encoding encoding = Encoding.UTF8;
            try
            {
                if (!string.IsNullOrEmpty(response.CharacterSet))
                {
                    encoding = Encoding.GetEncoding(response.CharacterSet);
                }
            }
            catch (ArgumentException)
            {
            }
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding, true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Fetches http and https resources as text.
        /// </summary>
        private class HttpProtocolProvider : IProtocolProvider
        {
            public string GetData(ResourceLocation location)
            {
                if (location == null)
                {
                    throw new ArgumentNullException("location");
                }
                logger.Trace("GetData " + location.URL);
                using (HttpWebResponse response = (HttpWebResponse)CreateRequest(location.URL).GetResponse())
                {
                    return ReadText(response);
                }
            }
        }
    }
}
