namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    /// <summary>
    /// An interface for the settings used to construct a connection to the Salt event bus.
    /// </summary>
    public interface ISaltSettings
    {
        /// <summary>
        /// The username of the connecting party.
        /// </summary>
        string User { get; }

        /// <summary>
        /// The password for the connecting party
        /// </summary>
        string Password { get; }

        /// <summary>
        /// The type of authentication used to connect.
        /// </summary>
        string ExternalAuth { get; }

        /// <summary>
        /// Whether or not the connection should be secure (HTTPS).
        /// </summary>
        bool Secure { get; }

        /// <summary>
        /// The host address of the connecting party
        /// </summary>
        string Host { get; }

        /// <summary>
        /// The port to connect with
        /// </summary>
        int Port { get; }

        /// <summary>
        /// If we should load the client with exponential back-off retries
        /// </summary>
        bool ExponentialBackOffRetry { get; }
    }
}
