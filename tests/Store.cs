/*
 * Wires the minions, jobs and groups data stores over one MongoDB context and provides factories
 * for minion and job entries. Each Store names its database with a new GUID, so every instance
 * works on empty collections. Factory defaults place an entry in Store.Org, "ws-1" and CONNECTED,
 * with all timestamps set to the time of the call.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.Skyline.DataStore;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using NationalInstruments.SystemsManagementService.Infrastructure.Groups;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;
using NationalInstruments.SystemsManagementService.Infrastructure.Minion;

namespace Tests
{
    /// <summary>
    /// The stores wired as the service wires them: providers over a context of a database of
    /// its own, so that tests do not share data.
    /// </summary>
    internal class Store
    {
        public const string Org = "org-1";

        public Store()
        {
            Context = new MongoDataContext(new DataStoreConnectionSettings($"mongodb://127.0.0.1/sms-{Guid.NewGuid():N}"));
            // The unique index makes the database reject a second document with the same minion_id
            // value.
            Context.Database.CreateUniqueIndex("systems", "minion_id");
            Minions = new MinionsDataStore(new MongoDataProvider<MinionEntry>(Context, "systems", new MinionsBsonDataModelRegistrar()));
            Jobs = new JobsDataStore(new MongoDataProvider<JobEntry>(Context, "jobs", new JobsBsonDataModelRegistrar()));
            Groups = new GroupsDataStore(new MongoDataProvider<GroupEntry>(Context, "groups", new GroupsBsonDataModelRegistrar()));
        }

        public MongoDataContext Context { get; }

        public MinionsDataStore Minions { get; }

        public JobsDataStore Jobs { get; }

        public GroupsDataStore Groups { get; }

        /// <summary>
        /// All timestamps are DateTime.Now at call time. This is why tests use offsets such as
        /// AddSeconds(1) to produce newer timestamps and AddMinutes(-5) to produce older ones.
        /// </summary>
        public static MinionEntry Minion(string id, string workspace = "ws-1", MinionState state = MinionState.CONNECTED) => new MinionEntry
        {
            Id = id,
            OrgId = Org,
            Workspace = workspace,
            CreatedTimestamp = DateTime.Now,
            LastUpdatedTimestamp = DateTime.Now,
            Connected = new MinionConnection { LastUpdatedTimestamp = DateTime.Now, LastPresentTimestamp = DateTime.Now, Data = new MinionConnectionData { State = state } },
            Internals = new MinionInternalProperties(),
        };

        /// <summary>
        /// Builds a job with one target, one function and one empty argument list. Id holds the
        /// minion id, and the metadata carries the orgId and the queued flag.
        /// </summary>
        public static JobEntry Job(string minionId, string function, JobState state = JobState.InQueue, bool queued = true) => new JobEntry
        {
            Id = minionId,
            State = state,
            Metadata = new Dictionary<string, object> { { "orgId", Org }, { "queued", queued } },
            Config = new JobConfigurationEntry { Tgt = new List<string> { minionId }, Fun = new List<string> { function }, Arg = new List<List<object>> { new List<object>() } },
        };
    }
}
