namespace NationalInstruments.SystemsManagementService.Infrastructure.Auth
{
    /// <summary>
    /// Authentication API key.
    /// </summary>
    public sealed class AuthApiKey
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuthApiKey"/> class.
        /// </summary>
        /// <param name="id">API key ID.</param>
        /// <param name="secret">API key secret.</param>
        public AuthApiKey(string id, string secret)
        {
            // Both values are stored as given, with no validation.
            Id = id;
            Secret = secret;
        }

        /// <summary>
        /// Gets API key ID.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Gets API key secret.
        /// </summary>
        public string Secret { get; }
    }
}
