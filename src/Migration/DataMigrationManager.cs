/*
 * Runs stepwise data migration from the stored data version up to LatestVersion, with subclasses
 * supplying the version lookup, version persistence, the per-version steps and downgrade handling.
 * Migrate reads the current version and returns early if it already equals LatestVersion. If the
 * stored version is ahead, it calls HandleDowngrade first. It then repeatedly asks GetMigration
 * for a step from the current version, runs it, and records the version that step returns.
 */
using System;
using NationalInstruments.SystemLink.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Migration
{
    /// <summary>
    /// Base class which responsible for data migration
    /// </summary>
    public abstract class DataMigrationManager : IDataMigrationManager
    {
        /// <inheritdoc/>
        public abstract int LatestVersion { get; }

        /// <inheritdoc/>
        public abstract Task<int> GetCurrentVersion();

        /// <inheritdoc/>
        public abstract Task UpdateVersion(int version);

        /// <inheritdoc/>
        public abstract Func<Task<int>> GetMigration(int version);

        /// <inheritdoc/>
        public abstract Task HandleDowngrade();

        /// <inheritdoc/>
        public async Task Migrate(ILogger logger, CancellationToken cancellationToken = default)
        {
            var currentVersion = await GetCurrentVersion().ConfigureAwait(false);

            if (currentVersion == LatestVersion)
            {
                logger.LogInfo($"No data to migrate the current version {currentVersion} is already latest");
                return;
            }

            logger.LogInfo($"Beginning data migration from data version {currentVersion} to {LatestVersion}");

            if (currentVersion > LatestVersion)
            {
                await HandleDowngrade().ConfigureAwait(false);
                // The version is read again because the loop starts from whatever HandleDowngrade
                // left in the store.
                currentVersion = await GetCurrentVersion().ConfigureAwait(false);
            }

            // The loop ends only when a step returns exactly LatestVersion. For example, with 0
            // stored and LatestVersion 2, steps 0→1 and 1→2 run and version 1 then 2 are recorded.
            while (currentVersion != LatestVersion)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException("Data migration canceled");
                }

                var migration = GetMigration(currentVersion);
                // A null step means the subclass has no migration from this version, so the run
                // stops with an error.
                if (migration == null)
                {
                    throw new NotSupportedException($"Data migration was unsuccessful because the concrete class didn't know how to migrate from {currentVersion}");
                }

                currentVersion = await migration().ConfigureAwait(false);

                // If cancellation arrives during a step, its result is not recorded, so a later
                // run repeats that step from the old version; the next loop check then throws.
                if (!cancellationToken.IsCancellationRequested)
                {
                    await UpdateVersion(currentVersion).ConfigureAwait(false);
                }
            }

            logger.LogInfo($"Data migration to version {LatestVersion} complete; going live");
        }
    }
}
