namespace VD.Core.Integration
{
    /// <summary>
    /// The Facebook page of the settings' Integration tab, over <see cref="FacebookAccount"/>.
    /// </summary>
    public class FacebookIntegrationOption : IntegrationOptionControl
    {
        public FacebookIntegrationOption()
            : this(null)
        {
        }

        public FacebookIntegrationOption(IntegrationSettings itegrationSettings)
            : base(new FacebookAccount(itegrationSettings))
        {
        }

        /// <summary>
        /// Posts a video link to the user's Facebook wall (see <see cref="FacebookAccount.PublishMessage"/>).
        /// </summary>
        public static void PublishMessage(string videoUrl, string caption, string message)
        {
            FacebookAccount.PublishMessage(videoUrl, caption, message);
        }
    }
}
