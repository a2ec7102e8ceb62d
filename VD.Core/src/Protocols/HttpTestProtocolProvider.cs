using System;
using System.Net;

namespace VD.Core.Protocols
{
    /// <summary>
    /// Proxy parameters typed into the settings window, not yet saved.
    /// </summary>
    public class HttpFtpProtocolParametersSettingsProxy
    {
        public bool UseProxy { get; set; }

        public string ProxyAddress { get; set; }

        public int ProxyPort { get; set; }

        public string ProxyUserName { get; set; }

        public string ProxyPassword { get; set; }
    }

    /// <summary>
    /// Checks whether a page can be fetched with given proxy parameters.
    /// </summary>
    public class HttpTestProtocolProvider
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The page fetched by the test (the program's own site).
        /// </summary>
        private const string TEST_URL = "http://clipsaver.example/";

        private readonly HttpFtpProtocolParametersSettingsProxy parameters;

        public HttpTestProtocolProvider(HttpFtpProtocolParametersSettingsProxy parameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            this.parameters = parameters;
        }

        /// <summary>
        /// True when the test page answers with success through the proxy (or directly, when
        /// UseProxy is off); false on any failure: bad address, refused connection, timeout or
        /// an error status.
        /// </summary>
        public bool TestProxy()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TEST_URL);
                if (parameters.UseProxy)
                {
                    request.Proxy = ProtocolProviderFactory.CreateProxy(parameters.ProxyAddress, parameters.ProxyPort, parameters.ProxyUserName, parameters.ProxyPassword);
                }
                else
                {
                    request.Proxy = null;
                }
                request.Timeout = ProtocolProviderFactory.RequestTimeout;
                request.ReadWriteTimeout = ProtocolProviderFactory.RequestTimeout;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    ProtocolProviderFactory.ReadText(response);
                    return (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
                }
            }
            catch (Exception e)
            {
                logger.DebugException("Proxy test failed", e);
                return false;
            }
        }
    }
}
