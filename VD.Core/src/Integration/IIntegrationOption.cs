namespace VD.Core.Integration
{
    /// <summary>
    /// What ApplicationSettings.IntegrationOptions keeps for one publishing service. The option
    /// controls implement it; each needs a public constructor taking its
    /// <see cref="IntegrationSettings"/>, which is how saved options are created again on load.
    /// </summary>
    public interface IIntegrationOption
    {
        /// <summary>
        /// The account data to persist (the spelling is the one callers use).
        /// </summary>
        IntegrationSettings ItegrationSettings { get; }
    }

    /// <summary>
    /// Account data of one publishing service, persisted with the settings.
    /// </summary>
    public class IntegrationSettings
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Session or access token handed out by the service after signing in.
        /// </summary>
        public string AuthToken { get; set; }
    }

    /// <summary>
    /// The persisted form of one IntegrationOptions entry.
    /// </summary>
    public class IntegrationOptionEntry
    {
        /// <summary>
        /// Dictionary key (the option type's name).
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Assembly-qualified name of the option type.
        /// </summary>
        public string TypeName { get; set; }

        public IntegrationSettings Settings { get; set; }
    }
}
