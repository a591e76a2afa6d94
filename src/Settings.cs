/*
 * Names the deployment environments and declares the read-only configuration. This covers service
 * endpoints for auth, license, file ingestion and events, MongoDB connection and collection names,
 * Salt API credentials, port and batch size, pillar overrides, AMQP connection values, data
 * protection and migration switches, and polling and cleanup timings.
 */
using System;
using NationalInstruments.SystemLink.Logging;

namespace NationalInstruments.SystemsManagementService.Infrastructure
{
    /// <summary>
    /// Default, plus development, test and production for cloud, and development and production for
    /// server.
    /// </summary>
    public enum SystemLinkEnvironment
    {
        Default,
        CloudDev,
        CloudTest,
        CloudProd,
        ServerDev,
        ServerProd
    };

    public interface ISettingsProvider
    {
        SystemLinkEnvironment Env { get; }

        string ApplicationDataDirectory { get; }

        string BindingAddress { get; }

        int Port { get; }

        Uri UserServicesUri { get; }

        string WhitelistedApiKey { get; }

        Uri LicenseServiceUri { get; }

        Uri FileIngestionServiceUri { get; }

        Uri SystemsManagementEventServiceUri { get; }

        string WebServerConfigurationDirectory { get; }

        string MongoConnectionString { get; }

        string MongoSystemsCollection { get; }

        string MongoJobsCollection { get; }

        string MongoGroupsCollection { get; }

        string MongoVersionCollection { get; }

        string SaltApiUser { get; }

        string SaltApiPassword { get; }

        string SaltApiExternalAuth { get; }

        bool SaltApiSecure { get; }

        string SaltApiHost { get; }

        int SaltApiPort { get; }

        int SaltBatchSize { get; }

        Uri PillarOverriddenUri { get; }

        string PillarOverriddenCertificate { get; }

        LogLevel LogLevel { get; }

        string AmqpHost { get; }

        /// <summary>
        /// AmqpPort and AmqpUseTls are typed as strings, unlike the int SaltApiPort and the bool
        /// SaltApiSecure.
        /// </summary>
        string AmqpPort { get; }

        string AmqpExchange { get; }

        string AmqpUser { get; }

        string AmqpPassword { get; }

        string AmqpCertificatePath { get; }

        string AmqpUseTls { get; }

        string AmqpTlsServerName { get; }

        /// <summary>
        /// Interval settings carry their unit in the name: these polling intervals and the two
        /// delays are milliseconds, JobsCleanUpPollingIntervalSeconds is seconds, and
        /// JobsLifetimeInDays is days.
        /// </summary>
        int SchedulerPollingIntervalMs { get; }

        int EventsRetrievalPollingIntervalMs { get; }

        int SaltApiConnectionCheckerPollingIntervalMs { get; }

        bool SaltExponentialBackOffRetry { get; }

        string DataProtectionAesKey { get; }

        bool DisableMigrations { get; }

        int JobsLifetimeInDays { get; }

        int JobsCleanUpPollingIntervalSeconds { get; }

        int OnConnectJobExecutionDelayMs { get; }

        int ShutdownDelayPeriodMs { get; }

        bool SaltUseEventsService { get; }
    }
}
