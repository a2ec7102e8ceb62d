using System;
using System.IO;
using System.Net;
using NLog;
using VD.Core.ErrorManagement;
using VD.Core.Settings;

namespace VD.Core.Integration
{
    /// <summary>
    /// Sign-in logic of one service (no WPF): posts the user name and password to the service's
    /// sign-in address and keeps the token it answers in the settings' AuthToken.
    /// </summary>
    public abstract class IntegrationAccount : IAccountIntegrationOption
    {
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string serviceName;
        private readonly string signInUrl;
        private readonly string signInForm;
        private readonly string tokenStart;
        private readonly string tokenEnd;

        /// <param name="signInForm">Form body; {0} is the user name, {1} the password.</param>
        /// <param name="tokenStart">Text before the token in the answer.</param>
        /// <param name="tokenEnd">Text after the token in the answer.</param>
        protected IntegrationAccount(IntegrationSettings itegrationSettings, string serviceName, string signInUrl, string signInForm, string tokenStart, string tokenEnd)
        {
            ItegrationSettings = itegrationSettings ?? new IntegrationSettings();
            this.serviceName = serviceName;
            this.signInUrl = signInUrl;
            this.signInForm = signInForm;
            this.tokenStart = tokenStart;
            this.tokenEnd = tokenEnd;
        }

        public IntegrationSettings ItegrationSettings { get; private set; }

        public bool IsAuthorizable
        {
            get { return IsLoggedIn || IsConnectionReady; }
        }

        public bool IsLoggedIn
        {
            get { return !string.IsNullOrEmpty(ItegrationSettings.AuthToken); }
        }

        public bool IsConnectionReady
        {
            get { return !string.IsNullOrEmpty(ItegrationSettings.UserName) && !string.IsNullOrEmpty(ItegrationSettings.Password); }
        }

        /// <summary>
        /// Stores new credentials; a token got with other credentials is dropped.
        /// </summary>
        public void SetCredentials(string userName, string password)
        {
            if (userName != ItegrationSettings.UserName || password != ItegrationSettings.Password)
            {
                ItegrationSettings.UserName = userName;
                ItegrationSettings.Password = password;
                ItegrationSettings.AuthToken = null;
            }
        }

        /// <summary>
        /// Signs in; the old token is dropped first.
        /// </summary>
        /// <exception cref="TelmeLinException">no credentials, or the service refused them</exception>
        public void LogIn()
        {
            ItegrationSettings.AuthToken = null;
            if (!IsConnectionReady)
            {
                throw new TelmeLinException(serviceName + ": enter a user name and a password in the settings first.");
            }
            string answer = Send(signInUrl, string.Format(signInForm, Uri.EscapeDataString(ItegrationSettings.UserName), Uri.EscapeDataString(ItegrationSettings.Password)), null, serviceName);
            string token = TextUtil.JustAfter(answer, tokenStart, tokenEnd);
            if (string.IsNullOrEmpty(token))
            {
                throw new TelmeLinException(serviceName + " gave no sign-in token.");
            }
            ItegrationSettings.AuthToken = token.Trim();
            logger.Trace(serviceName + ": signed in as " + ItegrationSettings.UserName);
        }

        /// <summary>
        /// Without credentials the account is signed out.
        /// </summary>
        public void SyncState()
        {
            if (!IsConnectionReady)
            {
                ItegrationSettings.AuthToken = null;
            }
        }

        /// <summary>
        /// The settings of the option stored under <paramref name="optionKey"/> in the
        /// application settings, signed in (AuthToken set): signs in when no token is held yet.
        /// </summary>
        /// <exception cref="TelmeLinException">no such option, no credentials, or sign-in refused</exception>
        internal static IntegrationSettings SignedIn(string optionKey, string serviceName)
        {
            IIntegrationOption stored;
            ApplicationSettings.Instance.IntegrationOptions.TryGetValue(optionKey, out stored);
            IAccountIntegrationOption option = stored as IAccountIntegrationOption;
            if (option == null || !option.IsAuthorizable)
            {
                throw new TelmeLinException("Sign in to " + serviceName + " in the settings (Integration) first.");
            }
            if (!option.IsLoggedIn)
            {
                option.LogIn();
            }
            if (!option.IsLoggedIn)
            {
                throw new TelmeLinException(serviceName + " refused the sign-in.");
            }
            return option.ItegrationSettings;
        }

        /// <summary>
        /// Sends a request through the program's proxy and returns the answer's text: a GET when
        /// <paramref name="form"/> is null, else a form POST.
        /// </summary>
        /// <exception cref="TelmeLinException">the service answered with an error or was not reached</exception>
        internal static string Send(string url, string form, string authorization, string serviceName)
        {
            HttpWebRequest request = ProtocolProviderFactory.CreateRequest(url);
            if (authorization != null)
            {
                request.Headers[HttpRequestHeader.Authorization] = authorization;
            }
            try
            {
                if (form != null)
                {
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                    {
                        writer.Write(form);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return ProtocolProviderFactory.ReadText(response);
                }
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                throw new TelmeLinException(serviceName + " answered: " + (response != null ? (int)response.StatusCode + " " + response.StatusDescription : ex.Message), ex);
            }
        }
    }
}
