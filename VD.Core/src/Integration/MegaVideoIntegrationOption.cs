namespace VD.Core.Integration
{
    /// <summary>
    /// The MegaVideo page of the settings' Integration tab, over <see cref="MegaVideoAccount"/>.
    /// </summary>
    public class MegaVideoIntegrationOption : IntegrationOptionControl
    {
        public MegaVideoIntegrationOption()
            : this(null)
        {
        }

        public MegaVideoIntegrationOption(IntegrationSettings itegrationSettings)
            : base(new MegaVideoAccount(itegrationSettings))
        {
        }
    }
}
