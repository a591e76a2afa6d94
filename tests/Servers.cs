/*
 * Shared helpers for the tests. StubServer hosts the StubServers web application on a loopback
 * port chosen by the OS and provides Salt settings, HTTP helpers and a polling wait.
 * RecordingLogger keeps error messages, and TestSettings is an ISettingsProvider with settable
 * properties. InitializeAsync must run before SaltSettings, Post or Get, because all three build
 * on Address.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemsManagementService.Infrastructure;
using NationalInstruments.SystemsManagementService.Infrastructure.Salt;
using Servers;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stand-in servers of stubs/Servers on a free loopback port, one instance per test class.
    /// </summary>
    public sealed class StubServer : IAsyncLifetime
    {
        /// <summary>
        /// Set in InitializeAsync and null before it runs.
        /// </summary>
        private WebApplication _app;

        public Uri Address { get; private set; }

        public HttpClient Http { get; } = new HttpClient();

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port. "--minions pending-1" starts the server with
            // one pending minion.
            _app = StubServers.Create(new[] { "--urls", "http://127.0.0.1:0", "--minions", "pending-1" });
            await _app.StartAsync();
            // The real URL is read after start, once port 0 has been resolved. The trailing slash
            // makes relative routes combine under this base.
            Address = new Uri(_app.Urls.First() + "/");
        }

        public async Task DisposeAsync()
        {
            // The HTTP client is disposed first, then the app is stopped and finally disposed.
            Http.Dispose();
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        /// <summary>
        /// With the default password the server accepts logins. Any other value makes its
        /// authentication fail.
        /// </summary>
        public SaltSettings SaltSettings(string password = StubServers.DefaultPassword) =>
            new SaltSettings(StubServers.DefaultUser, password, StubServers.DefaultEauth, false, Address.Host, Address.Port, false);

        /// <summary>
        /// Returns the response task without checking the status code.
        /// </summary>
        public Task Post(string route, string json) =>
            Http.PostAsync(new Uri(Address, route), new StringContent(json, Encoding.UTF8, "application/json"));

        /// <summary>
        /// GetStringAsync throws HttpRequestException on a non-success status, which the tests use
        /// to detect deleted files.
        /// </summary>
        public Task<string> Get(string route) => Http.GetStringAsync(new Uri(Address, route));

        /// <summary>
        /// Provides an in-process user services client for Store.Org with two workspaces,
        /// "ws-default" and "ws-2".
        /// </summary>
        public static IUserServicesClient UserServices() =>
            new InProcessUserServicesClient(Store.Org, new[] { new WorkspaceResponse("ws-default", "Default", true), new WorkspaceResponse("ws-2", "Other", false) });

        /// <summary>
        /// Waits until the condition holds, for five seconds at most.
        /// </summary>
        public static async Task Eventually(Func<bool> condition)
        {
            // Polls up to 100 times, 50 ms apart, which gives five seconds at most. It stops early
            // once the condition holds.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }

            // Checks once more, so a condition that is still false fails as an assertion instead
            // of passing silently.
            Assert.True(condition());
        }
    }

    /// <summary>
    /// Keeps what was logged, so that tests can check what a failed call reported.
    /// </summary>
    internal class RecordingLogger : ILogger
    {
        /// <summary>
        /// A concurrent queue is used so that errors logged from other threads can be kept safely.
        /// </summary>
        public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Debug, info and warning messages are discarded, and only errors are kept.
        /// </summary>
        public void LogDebug(string message) { }

        public void LogInfo(string message) { }

        public void LogWarning(string message) { }

        public void LogError(string message) => Errors.Enqueue(message);
    }

    /// <summary>
    /// The service's settings, as a caller provides them.
    /// </summary>
    internal class TestSettings : ISettingsProvider
    {
        public SystemLinkEnvironment Env { get; set; }
        public string ApplicationDataDirectory { get; set; }
        public string BindingAddress { get; set; }
        public int Port { get; set; }
        public Uri UserServicesUri { get; set; }
        public string WhitelistedApiKey { get; set; } = "whitelisted-key";
        public Uri LicenseServiceUri { get; set; }
        public Uri FileIngestionServiceUri { get; set; }
        public Uri SystemsManagementEventServiceUri { get; set; }
        public string WebServerConfigurationDirectory { get; set; }
        public string MongoConnectionString { get; set; }
        public string MongoSystemsCollection { get; set; }
        public string MongoJobsCollection { get; set; }
        public string MongoGroupsCollection { get; set; }
        public string MongoVersionCollection { get; set; }
        public string SaltApiUser { get; set; }
        public string SaltApiPassword { get; set; }
        public string SaltApiExternalAuth { get; set; }
        public bool SaltApiSecure { get; set; }
        public string SaltApiHost { get; set; }
        public int SaltApiPort { get; set; }
        public int SaltBatchSize { get; set; }
        public Uri PillarOverriddenUri { get; set; }
        public string PillarOverriddenCertificate { get; set; }
        public LogLevel LogLevel { get; set; }
        public string AmqpHost { get; set; }
        public string AmqpPort { get; set; }
        public string AmqpExchange { get; set; }
        public string AmqpUser { get; set; }
        public string AmqpPassword { get; set; }
        public string AmqpCertificatePath { get; set; }
        public string AmqpUseTls { get; set; }
        public string AmqpTlsServerName { get; set; }
        public int SchedulerPollingIntervalMs { get; set; }
        /// <summary>
        /// Short polling intervals keep the background loops responsive during tests.
        /// </summary>
        public int EventsRetrievalPollingIntervalMs { get; set; } = 100;
        public int SaltApiConnectionCheckerPollingIntervalMs { get; set; } = 100;
        public bool SaltExponentialBackOffRetry { get; set; }
        public string DataProtectionAesKey { get; set; }
        public bool DisableMigrations { get; set; }
        public int JobsLifetimeInDays { get; set; }
        public int JobsCleanUpPollingIntervalSeconds { get; set; }
        public int OnConnectJobExecutionDelayMs { get; set; }
        public int ShutdownDelayPeriodMs { get; set; }
        public bool SaltUseEventsService { get; set; }
    }
}
