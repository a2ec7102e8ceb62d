using System;

namespace VD.Core.Integration
{
    /// <summary>
    /// The user's Facebook account (no WPF): signs in for an access token and posts to the
    /// user's wall.
    /// </summary>
    public class FacebookAccount : IntegrationAccount
    {
        /// <summary>
        /// Key of the Facebook option in ApplicationSettings.IntegrationOptions.
        /// </summary>
        public const string OptionKey = "FacebookIntegrationOption";

        private const string ServiceName = "Facebook";

        public FacebookAccount(IntegrationSettings itegrationSettings)
            : base(itegrationSettings, ServiceName, "http://graph.facebook.com/oauth/access_token",
                "grant_type=password&username={0}&password={1}", "access_token=", "&")
        {
        }

        /// <summary>
        /// Posts a video link with a caption and a message to the wall of the Facebook account
        /// stored in the settings, signing in first when needed.
        /// </summary>
        /// <exception cref="VD.Core.ErrorManagement.TelmeLinException">not signed in, or the post was refused</exception>
        public static void PublishMessage(string videoUrl, string caption, string message)
        {
            string token = SignedIn(OptionKey, ServiceName).AuthToken;
            Send("http://graph.facebook.com/me/feed",
                string.Format("access_token={0}&link={1}&name={2}&message={3}", Uri.EscapeDataString(token), Uri.EscapeDataString(videoUrl ?? string.Empty),
                    Uri.EscapeDataString(caption ?? string.Empty), Uri.EscapeDataString(message ?? string.Empty)), null, ServiceName);
        }
    }
}
