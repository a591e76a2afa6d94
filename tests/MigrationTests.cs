/*
 * Tests MigrationManager, which carries version-zero groups, systems and jobs from one Mongo
 * database into another and keeps a version number. Each test instance gets two databases with
 * random names, _sms as source and _current as target, plus an in-process user-services client
 * with a default and a second workspace. The tests run a full migration over seeded data, a single
 * step by number, a migration of an empty store and one from a newer version, then read results
 * back through the current data stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using NationalInstruments.Skyline.DataStore;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemsManagementService.Infrastructure.Groups;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;
using NationalInstruments.SystemsManagementService.Infrastructure.Migration;
using NationalInstruments.SystemsManagementService.Infrastructure.Minion;
using NationalInstruments.SystemsManagementService.Infrastructure.Model;
using Xunit;
using GroupV0 = NationalInstruments.SystemsManagementService.Infrastructure.Groups.V0;
using JobV0 = NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0;
using MinionV0 = NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0;

namespace Tests
{
    public class MigrationTests
    {
        /// <summary>
        /// Source database for the version-zero data.
        /// </summary>
        private readonly Connection _sms = new Connection();
        /// <summary>
        /// Target database read after migration.
        /// </summary>
        private readonly Connection _current = new Connection();
        private readonly MigrationManager _manager;

        public MigrationTests()
        {
            var userServices = new InProcessUserServicesClient(Store.Org, new[] { new WorkspaceResponse("ws-default", "Default", true), new WorkspaceResponse("ws-2", "Other", false) });
            // The trailing names are the groups, systems, jobs and version collections the tests
            // read back.
            _manager = new MigrationManager(_sms, _current, userServices, "key", "groups", "systems", "jobs", "version");
        }

        private class Connection : IDataStoreConnectionProvider
        {
            /// <summary>
            /// A random database name per connection keeps tests from sharing data.
            /// </summary>
            public DataStoreConnectionSettings Settings { get; } = new DataStoreConnectionSettings($"mongodb://127.0.0.1/db-{Guid.NewGuid():N}");

            public DataStoreConnectionSettings GetDataStoreConnectionSettings() => Settings;

            public MongoDataContext Context() => new MongoDataContext(Settings);
        }

        /// <summary>
        /// Seeds two groups with old gids, two systems that reference those gids, and version-zero
        /// jobs, so the migration has to rewrite the references and reshape each record.
        /// </summary>
        private async Task FillVersionZero(string groupId, string otherGroupId)
        {
            var sms = _sms.Context();
            await new MongoDataProvider<GroupV0.GroupEntry>(sms, "groups", new GroupV0.GroupsBsonDataModelRegistrar())
                .Insert(new[] { new GroupV0.GroupEntry("lab", groupId) { Gid = "old-gid" }, new GroupV0.GroupEntry("shop", otherGroupId) { Gid = "old-gid-2" } });

            MinionV0.MinionEntry Minion(string id, params string[] groups) => new MinionV0.MinionEntry
            {
                Id = id,
                Connected = new MinionV0.MinionConnection { State = 2, LastUpdateTimestamp = DateTime.Now },
                Groups = new MinionV0.MinionStringListDataProperty { Data = groups.ToList() },
                Grains = new MinionV0.MinionDictionaryDataProperty { Data = new Dictionary<string, object> { { "localhost", "host-" + id } } },
                Packages = new MinionV0.MinionDictionaryDataProperty { Data = new Dictionary<string, object> { { "ni-foo", new Dictionary<string, object> { { "version", "10.1" } } } } },
            };
            await new MongoDataProvider<MinionV0.MinionEntry>(sms, "systems", new MinionV0.MinionsBsonDataModelRegistrar())
                .Insert(new[] { Minion("m1", "old-gid"), Minion("m2", "old-gid", "old-gid-2") });

            JobV0.JobEntry Job(string function, int state) => new JobV0.JobEntry
            {
                Id = "m1",
                Functions = function,
                State = state,
                Config = new JobV0.JobConfigurationEntry
                {
                    Fun = function, Tgt = "m1", Arg = new List<object> { "a" },
                    JobKeywordArguments = new JobV0.JobKeywordArguments { Metadata = new Dictionary<string, object> { { "orgId", Store.Org } } },
                },
                Result = new JobV0.JobResultEntry { Retcode = 0, Success = true, Return = "done" },
            };
            // Functions and Fun become two-item lists and Arg a list per function, the multi-call
            // shape.
            var twoCalls = Job("pkg.install", 1);
            twoCalls.Functions = twoCalls.Config.Fun = new List<object> { "pkg.install", "test.ping" };
            twoCalls.Config.Arg = new List<object> { new List<object> { "ni-foo" }, new List<object>() };
            await new MongoDataProvider<JobV0.JobEntry>(sms, "jobs", new JobV0.JobsBsonDataModelRegistrar())
                .Insert(new[] { Job("test.ping", 3), Job("nisysmgmt.set_superuser_password", 0), twoCalls });

            // A password job whose functions are stored as plain arrays.
            var listed = Job("x", 0).ToBsonDocument();
            var functions = new BsonArray { "pkg.install", "nisysmgmt.set_superuser_password" };
            listed["fun"] = functions;
            listed["conf"]["fun"] = functions;
            // Storing a raw BsonDocument with no registrar keeps the arrays exactly as written.
            await new MongoDataProvider<BsonDocument>(sms, "jobs", null).Insert(listed);
        }

        [Fact]
        public async Task CarriesVersionZeroDataThroughEveryStep()
        {
            var groupId = ObjectId.GenerateNewId().ToString();
            var otherGroupId = ObjectId.GenerateNewId().ToString();
            await FillVersionZero(groupId, otherGroupId);

            // Migrates the seeded data up to the latest version, which the test expects to be 9.
            await _manager.Migrate(new ConsoleLogger(LogLevel.Warning));

            Assert.Equal(9, await _manager.GetCurrentVersion());
            var context = _current.Context();
            var group = await new GroupsDataStore(new MongoDataProvider<GroupEntry>(context, "groups", new GroupsBsonDataModelRegistrar())).GetGroup(Store.Org, groupId);
            Assert.Equal("lab", group.Name);

            var minions = new MinionsDataStore(new MongoDataProvider<MinionEntry>(context, "systems", new MinionsBsonDataModelRegistrar()));
            var m1 = await minions.GetMinion(Store.Org, "m1");
            // Systems now reference the groups' new ids instead of old-gid and old-gid-2; m2 keeps
            // both, in order.
            Assert.Equal(new[] { groupId }, m1.Groups.Data);
            Assert.Equal(new[] { groupId, otherGroupId }, (await minions.GetMinion(Store.Org, "m2")).Groups.Data);
            // Workspace comes from the default workspace, the alias from the localhost grain, and
            // the Group property from the group's name.
            Assert.Equal(("ws-default", "host-m1", "lab", MinionState.CONNECTED), (m1.Workspace, m1.Alias, m1.Properties.Data["Group"], m1.Connected.Data.State));
            Assert.NotNull(m1.Internals);
            // LastPresentTimestamp is expected to stay at its default.
            Assert.Equal(DateTime.MinValue, m1.Connected.LastPresentTimestamp);

            var all = new[] { new AuthPolicy(new[] { new AuthStatement(new[] { "system:*" }, new[] { "*" }, "*") }) };
            // With a wildcard policy hiding nothing, both systems, with ni-foo at 10.1, must count
            // as newer than 9.2, which a plain ordinal string comparison would not give.
            var newer = await minions.QueryMinions(Store.Org, all, new Query { Filter = "string(Packages.Data[\"ni-foo\"][\"version\"]) > \"9.2\"", Projection = "Id" });
            Assert.Equal(2, newer.Count());

            var jobs = new JobsDataStore(new MongoDataProvider<JobEntry>(context, "jobs", new JobsBsonDataModelRegistrar()));
            var job = (await jobs.GetJobs(JobState.Canceled)).Single();
            // The ping job comes back as the only Canceled job, with Fun as a list, its org read
            // from keyword metadata and Return wrapped in a list.
            Assert.Equal(new[] { "test.ping" }, job.Config.Fun);
            Assert.Equal(Store.Org, job.GetOrgId());
            Assert.Equal(new object[] { "done" }, job.Result.Return);
            var twoCalls = (await jobs.GetJobs(JobState.OutOfQueue)).Single();
            // The two-call job keeps one argument list per function.
            Assert.Equal(new[] { new List<object> { "ni-foo" }, new List<object>() }, twoCalls.Config.Arg);
            // No job calling the password function survives, whether it was stored as a scalar or
            // inside an array.
            Assert.Empty(await jobs.GetJobs(null, null, null, "nisysmgmt.set_superuser_password", null, 0, 0));
        }

        [Fact]
        public void ComparesAndDowngradesEntriesByContent()
        {
            JobV0.JobResultEntry Result() => new JobV0.JobResultEntry { Return = new List<object> { "a" }, Retcode = new List<object> { 0 }, Success = true };

            // Separate instances with equal content compare equal, while an empty entry does not.
            Assert.Equal(Result(), Result());
            Assert.NotEqual(new JobV0.JobResultEntry(), Result());
            Assert.Single(new HashSet<JobV0.JobEntry> { new JobV0.JobEntry { Id = "m1" } });
            // Downgrading a result with an empty Return leaves StatusCode null.
            Assert.Null(new JobEntry { Result = new JobResultEntry { Return = new List<object>() } }.ToJobEntryV0().Result.StatusCode);
        }

        [Fact]
        public async Task FillsAMissingSystemIdFromTheDocumentId()
        {
            var context = _current.Context();
            // A raw system document with an _id but no system id field.
            await new MongoDataProvider<BsonDocument>(context, "systems", null)
                .Insert(new BsonDocument { { "_id", "m9" }, { "_t", "MinionEntry" }, { "org_id", Store.Org } });

            // Runs migration step 4 on its own against the current store.
            await _manager.GetMigration(4)();

            var minions = new MinionsDataStore(new MongoDataProvider<MinionEntry>(context, "systems", new MinionsBsonDataModelRegistrar()));
            Assert.Equal("m9", (await minions.GetMinion(Store.Org, "m9")).Id);
        }

        [Fact]
        public async Task StampsAFreshStoreWithTheLatestVersion()
        {
            // With nothing in either database, migration only creates and stamps the version
            // collection.
            await _manager.Migrate(new ConsoleLogger(LogLevel.Warning));

            Assert.Equal(9, await _manager.GetCurrentVersion());
            Assert.Equal(new[] { "version" }, _current.Context().Database.ListCollections().ToList().Select(c => c["name"].AsString));
        }

        [Fact]
        public async Task BacksUpTheCollectionsOfANewerVersion()
        {
            await new MongoDataProvider<GroupEntry>(_current.Context(), "groups", new GroupsBsonDataModelRegistrar()).Insert(new GroupEntry(Store.Org, "lab"));
            // Stamps a version newer than the manager knows.
            await _manager.UpdateVersion(10);

            await _manager.Migrate(new ConsoleLogger(LogLevel.Warning));

            Assert.Equal(9, await _manager.GetCurrentVersion());
            var names = _current.Context().Database.ListCollections().ToList().Select(c => c["name"].AsString).ToList();
            Assert.Contains("version", names);
            // Two backups are expected, one of groups and one of version, before the version is
            // set back to 9.
            Assert.Equal(2, names.Count(name => name.StartsWith("groups_backup_") || name.StartsWith("version_backup_")));
        }
    }
}
