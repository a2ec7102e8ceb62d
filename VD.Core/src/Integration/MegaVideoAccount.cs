namespace VD.Core.Integration
{
    /// <summary>
    /// The user's MegaVideo account (no WPF): signs in and keeps the user token.
    /// </summary>
    public class MegaVideoAccount : IntegrationAccount
    {
        public MegaVideoAccount(IntegrationSettings itegrationSettings)
            : base(itegrationSettings, "MegaVideo", "http://www.megavideo.com/?c=login",
                "login=1&username={0}&password={1}", "user=", "\n")
        {
        }
    }
}
