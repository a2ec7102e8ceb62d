namespace VD.Core.Integration
{
    /// <summary>
    /// An integration option that signs in to its service. The non-WPF accounts
    /// (<see cref="IntegrationAccount"/>) and the option controls that wrap them implement it, so
    /// the core reaches either through ApplicationSettings.IntegrationOptions.
    /// </summary>
    public interface IAccountIntegrationOption : IIntegrationOption
    {
        /// <summary>
        /// True when requests can be authorised: signed in, or able to sign in.
        /// </summary>
        bool IsAuthorizable { get; }

        /// <summary>
        /// True while the service's token is held.
        /// </summary>
        bool IsLoggedIn { get; }

        /// <summary>
        /// True when a user name and a password are set, so that signing in can be tried.
        /// </summary>
        bool IsConnectionReady { get; }

        /// <summary>
        /// Signs in with the stored user name and password.
        /// </summary>
        void LogIn();

        /// <summary>
        /// Brings the state in line with the stored settings.
        /// </summary>
        void SyncState();
    }
}
