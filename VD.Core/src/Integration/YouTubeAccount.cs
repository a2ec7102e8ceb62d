namespace VD.Core.Integration
{
    /// <summary>
    /// The user's YouTube account (no WPF): signs in through the Google client login, whose
    /// token the YouTube searches of the user's own lists send.
    /// </summary>
    public class YouTubeAccount : IntegrationAccount
    {
        /// <summary>
        /// Key of the YouTube option in ApplicationSettings.IntegrationOptions.
        /// </summary>
        public const string OptionKey = "YouTubeIntegrationOption";

        public YouTubeAccount(IntegrationSettings itegrationSettings)
            : base(itegrationSettings, "YouTube", "http://www.google.com/accounts/ClientLogin",
                "accountType=GOOGLE&service=youtube&source=TelmeLin&Email={0}&Passwd={1}", "Auth=", "\n")
        {
        }
    }
}
