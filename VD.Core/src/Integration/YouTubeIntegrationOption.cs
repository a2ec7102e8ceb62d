namespace VD.Core.Integration
{
    /// <summary>
    /// The YouTube page of the settings' Integration tab, over <see cref="YouTubeAccount"/>.
    /// </summary>
    public class YouTubeIntegrationOption : IntegrationOptionControl
    {
        public YouTubeIntegrationOption()
            : this(null)
        {
        }

        public YouTubeIntegrationOption(IntegrationSettings itegrationSettings)
            : base(new YouTubeAccount(itegrationSettings))
        {
        }
    }
}
