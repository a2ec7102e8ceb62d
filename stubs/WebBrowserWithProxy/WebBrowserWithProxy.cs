// Stand-in for the WebBrowserWithProxy library (not served by any registry): a WinForms
// WebBrowser that goes through its own proxy. With a proxy set, Goto fetches the page through
// it and shows the text, or the error's text when the fetch fails; without one it navigates as
// the plain WebBrowser does.
using System;
using System.Net;
using System.Windows.Forms;

namespace CSWebBrowserWithProxy
{
    /// <summary>
    /// Proxy address and credentials.
    /// </summary>
    public class InternetProxy
    {
        /// <summary>
        /// host:port
        /// </summary>
        public string Address { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// A web browser with its own proxy.
    /// </summary>
    public class WebBrowserWithProxy : WebBrowser
    {
        public InternetProxy Proxy { get; set; }

        /// <summary>
        /// Opens the URL through the proxy when one is set.
        /// </summary>
        public void Goto(string url)
        {
            if (Proxy == null)
            {
                Navigate(url);
                return;
            }
            using (var client = new WebClient())
            {
                var proxy = new WebProxy("http://" + Proxy.Address);
                if (!string.IsNullOrEmpty(Proxy.UserName))
                {
                    proxy.Credentials = new NetworkCredential(Proxy.UserName, Proxy.Password);
                }
                client.Proxy = proxy;
                try
                {
                    DocumentText = client.DownloadString(new Uri(url));
                }
                catch (WebException e)
                {
                    // As a browser shows its error page.
                    DocumentText = WebUtility.HtmlEncode(e.Message);
                }
            }
        }
    }
}
