/*
 * Tracks the schema version of the service's Mongo database and supplies the step that upgrades
 * each version to the next. Version 0 means data still sits in the separate Sms context, and its
 * step copies groups, minions and jobs into the main context. Each later step changes the main
 * context in place. Every step returns the version it leaves the data at, from 1 up to
 * LatestVersion. The version is kept in a single record of the version collection. A downgrade
 * renames every collection in the main database before the version is reset.
 */
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Groups.V0;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0;
using NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0;
using NationalInstruments.SystemsManagementService.Infrastructure.Version;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Migration
{
    public class MigrationManager : DataMigrationManager
    {
        /// <summary>
        /// Both contexts are lazy, so no connection settings are read until a method first needs
        /// that database.
        /// </summary>
        private readonly Lazy<MongoDataContext> _smsDbContext;
        private readonly Lazy<MongoDataContext> _dbContext;
        private readonly IUserServicesFacadeWrapper _userServicesFacadeWrapper;
        private readonly string _groupsCollectionName;
        private readonly string _minionsCollectionName;
        private readonly string _jobsCollectionName;
        private readonly string _versionCollectionName;
        /// <summary>
        /// Maps a starting version to the step that upgrades it; each step's result is the next
        /// key, ending at 9.
        /// </summary>
        private readonly Dictionary<int, Func<Task<int>>> _migrations;

        public MigrationManager(
            IDataStoreConnectionProvider smsConnectionProvider,
            IDataStoreConnectionProvider connectionProvider,
            IUserServicesClient userServicesClient,
            string whitelistedApiKey,
            string groupsCollectionName,
            string minionsCollectionName,
            string jobsCollectionName,
            string versionCollectionName)
        {
            _smsDbContext = new Lazy<MongoDataContext>(() => CreateMongoDataContext(smsConnectionProvider));
            _dbContext = new Lazy<MongoDataContext>(() => CreateMongoDataContext(connectionProvider));
            _userServicesFacadeWrapper = new UserServicesFacadeWrapper(userServicesClient, whitelistedApiKey);
            _groupsCollectionName = groupsCollectionName;
            _minionsCollectionName = minionsCollectionName;
            _jobsCollectionName = jobsCollectionName;
            _versionCollectionName = versionCollectionName;
            _migrations = new Dictionary<int, Func<Task<int>>>
            {
                { 0, RunMigrationZero },
                { 1, RunMigrationOne },
                { 2, RunMigrationTwo },
                { 3, RunMigrationThree },
                { 4, RunMigrationFour },
                { 5, RunMigrationFive },
                { 6, RunMigrationSix },
                { 7, RunMigrationSeven },
                { 8, RunMigrationEight }
            };
        }

        /// <summary>
        /// Must be one above the highest key in _migrations, because step 8 returns 9.
        /// </summary>
        public override int LatestVersion => 9;

        private MongoDataContext DbContext => _dbContext.Value;

        private MongoDataContext SmsDbContext => _smsDbContext.Value;

        private MongoDataContext CreateMongoDataContext(IDataStoreConnectionProvider connectionProvider)
        {
            return new MongoDataContext(connectionProvider.GetDataStoreConnectionSettings());
        }

        /// <summary>
        /// Returns the stored version when a record exists. With no record, a non-empty groups,
        /// minions or jobs collection in the Sms context means old data is waiting, so 0 is
        /// returned and the full chain can run. Otherwise the database counts as new: LatestVersion
        /// is stored and returned, because version is still null at the last line.
        /// </summary>
        public override async Task<int> GetCurrentVersion()
        {
            var provider = new MongoVersionDataProvider(DbContext, _versionCollectionName);
            var version = (await provider.GetAll()).FirstOrDefault();
            if (version is null)
            {
#pragma warning disable 0618
                var groupsProviderV0 = new MongoDataProvider<GroupEntry>(SmsDbContext, _groupsCollectionName, new GroupsBsonDataModelRegistrar());
                var minionsProviderV0 = new MongoDataProvider<MinionEntry>(SmsDbContext, _minionsCollectionName, new MinionsBsonDataModelRegistrar());
                var jobsProviderV0 = new MongoDataProvider<JobEntry>(SmsDbContext, _jobsCollectionName, new JobsBsonDataModelRegistrar());
                var v0DbNonEmpty = (await groupsProviderV0.CountAll() > 0) || (await minionsProviderV0.CountAll() > 0) || (await jobsProviderV0.CountAll() > 0);
#pragma warning restore 0618
                if (v0DbNonEmpty)
                {
                    return 0;
                }

                await UpdateVersion(LatestVersion);
            }

            return version?.Version ?? LatestVersion;
        }

        /// <summary>
        /// With no version record yet, a new one is inserted. Otherwise the update matches the
        /// current version value and must change exactly one record, or a MongoException is thrown.
        /// </summary>
        public override async Task UpdateVersion(int version)
        {
            var provider = new MongoVersionDataProvider(DbContext, _versionCollectionName);
            var versions = await provider.GetAll();
            var currentVersion = versions.FirstOrDefault();
            if (currentVersion is null)
            {
                await provider.Insert(new VersionEntry(version));
                return;
            }

            var count = await provider.Update(v => v.Version == currentVersion.Version, new Changes<VersionEntry>().Add(v => v.Version, version));
            if (count != 1)
                throw new MongoException("Couldn't save the new version in db.");
        }

        /// <summary>
        /// Returns null when no step exists for the version, for example 9 or any number not in the
        /// map.
        /// </summary>
        public override Func<Task<int>> GetMigration(int version)
        {
            return _migrations.TryGetValue(version, out Func<Task<int>> result) ? result : null;
        }

        /// <summary>
        /// Called when the stored data is newer than this code. The data is kept under new names,
        /// not deleted, and the version is then set to LatestVersion.
        /// </summary>
        public override async Task HandleDowngrade()
        {
            BackupCollections();
            await UpdateVersion(LatestVersion);
        }

        /// <summary>
        /// Renames every collection in the main database, including the version collection, by
        /// adding "_backup_" and a UTC timestamp. The timestamp is read again for each collection,
        /// so the suffixes can differ by a second.
        /// </summary>
        private void BackupCollections()
        {
            var collections = DbContext.Database.ListCollections().ToEnumerable();
            foreach (var collection in collections)
            {
                var oldCollectionName = collection["name"].AsString;
                var newCollectionName = oldCollectionName + "_backup_" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                DbContext.Database.RenameCollection(oldCollectionName, newCollectionName);
            }
        }

        /// <summary>
        /// Copies groups, then minions, then jobs from the Sms context into the main context.
        /// </summary>
        private async Task<int> RunMigrationZero()
        {
            await GroupsMigrator.RunMigrationZero(SmsDbContext, DbContext, _groupsCollectionName);
            await MinionsMigrator.RunMigrationZero(SmsDbContext, DbContext, _minionsCollectionName);
            await JobsMigrator.RunMigrationZero(SmsDbContext, DbContext, _jobsCollectionName);
            return 1;
        }

        private async Task<int> RunMigrationOne()
        {
            // This minion step is given both the groups and the minions collection names.
            await MinionsMigrator.RunMigrationOne(SmsDbContext, DbContext, _groupsCollectionName, _minionsCollectionName);

            // Housekeeping to clean up corrupted jobs
            await JobsMigrator.RunMigrationOne(DbContext, _jobsCollectionName);
            return 2;
        }

        private async Task<int> RunMigrationTwo()
        {
            await MinionsMigrator.RunMigrationTwo(DbContext, _minionsCollectionName, _userServicesFacadeWrapper);
            return 3;
        }

        private async Task<int> RunMigrationThree()
        {
            // Minions are handled before groups here, and both steps use the user services wrapper
            // built in the constructor.
            await MinionsMigrator.RunMigrationThree(DbContext, _minionsCollectionName, _groupsCollectionName, _userServicesFacadeWrapper);
            await GroupsMigrator.RunMigrationThree(DbContext, _groupsCollectionName, _userServicesFacadeWrapper);
            return 4;
        }

        private async Task<int> RunMigrationFour()
        {
            await MinionsMigrator.RunMigrationFour(DbContext, _minionsCollectionName);
            return 5;
        }

        private async Task<int> RunMigrationFive()
        {
            await MinionsMigrator.RunMigrationFive(DbContext, _minionsCollectionName, _groupsCollectionName);
            return 6;
        }

        private async Task<int> RunMigrationSix()
        {
            await MinionsMigrator.RunMigrationSix(DbContext, _minionsCollectionName);
            return 7;
        }

        private async Task<int> RunMigrationSeven()
        {
            await MinionsMigrator.RunMigrationSeven(DbContext, _minionsCollectionName);
            return 8;
        }

        private async Task<int> RunMigrationEight()
        {
            await MinionsMigrator.RunMigrationEight(DbContext, _minionsCollectionName);
            return 9;
        }
    }
}
