/*
 * Holds connection settings fixed at construction: user, password, external auth, secure flag,
 * host and port. SSESaltListener reads ExponentialBackOffRetry to choose between waits that double
 * up to a 32-second cap and a fixed 3-second wait between connect retries.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class SaltSettings : ISaltSettings
    {
        public SaltSettings(string user, string password, string externalAuth, bool secure, string host, int port,
            bool exponentialBackOffRetry)
        {
            User = user;
            Password = password;
            ExternalAuth = externalAuth;
            Secure = secure;
            Host = host;
            Port = port;
            ExponentialBackOffRetry = exponentialBackOffRetry;
        }

        public string User { get; }

        public string Password { get; }

        public string ExternalAuth { get; }

        public bool Secure { get; }

        public string Host { get; }

        public int Port { get; }

        public bool ExponentialBackOffRetry { get; }
    }
}
