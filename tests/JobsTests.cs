/*
 * Integration tests of JobsDataStore, each on the Jobs store of its own new Store, since xUnit
 * makes a fresh class instance per test. They follow a job from insert through scheduling,
 * dispatch, completion and cancellation, check that state changes are compare-and-set and that
 * blackout jobs go first when asked, and check that listing, counting, metadata, scoped queries
 * and cleanup keep to their filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;
using NationalInstruments.SystemsManagementService.Infrastructure.Model;
using Xunit;

namespace Tests
{
    public class JobsTests
    {
        private readonly JobsDataStore _jobs = new Store().Jobs;

        /// <summary>
        /// Lets a test backdate CreatedTimestamp to control queue order; a null created keeps
        /// whatever the entry already holds.
        /// </summary>
        private async Task<JobEntry> Insert(JobEntry job, DateTime? created = null)
        {
            job.CreatedTimestamp = created ?? job.CreatedTimestamp;
            await _jobs.InsertJobs(new[] { job });
            return job;
        }

        [Fact]
        public async Task QueuesDispatchesAndCompletesAJob()
        {
            var job = await Insert(Store.Job("m1", "test.ping"));

            var next = await _jobs.GetNextNonDispatchedQueuedJob(Store.Org, "m1", false);
            Assert.Equal(job.Jid, next.Jid);
            // Each timestamp setter succeeds only on its first call, so a second dispatch or
            // completion of the same job reports false.
            Assert.True(await _jobs.SetJobScheduledToRunTimestamp(next));
            Assert.True(await _jobs.SetJobDispatchTimestamp(next));
            Assert.False(await _jobs.SetJobDispatchTimestamp(next));
            Assert.True(await _jobs.SetCompletingJobTimestamp(next));
            Assert.False(await _jobs.SetCompletingJobTimestamp(next));
            // UpdateJobState returns how many entries it changed, here 1.
            Assert.Equal(1, await _jobs.UpdateJobState(next, JobState.InProgress));
            Assert.Equal(next.Jid, (await _jobs.GetQueuedJobsInProgress(Store.Org, "m1")).Single().Jid);
            Assert.Single(await _jobs.GetDispatchedJobs(new[] { new SaltJobResourceId(job.Jid, "m1") }));
            Assert.Single(await _jobs.GetDispatchedJobs(JobState.InProgress));
            Assert.Single(await _jobs.GetDispatchedJobs(Store.Org, "m1", JobState.InProgress));

            var result = new JobResultData { Jid = job.Jid, Id = "m1", Success = new[] { true }, RetCode = new[] { 0 }, Return = new List<object> { "pong" } };
            // Once completed, a later completion as Failed matches nothing and returns 0, so the
            // Succeeded state stays.
            Assert.Equal(1, await _jobs.MarkJobAsCompleted(result, JobState.Succeeded));
            Assert.Equal(0, await _jobs.MarkJobAsCompleted(result, JobState.Failed));

            var stored = await _jobs.GetJob(new SaltJobResourceId(job.Jid, "m1"));
            Assert.Equal(JobState.Succeeded, stored.State);
            Assert.Equal(new object[] { "pong" }, stored.Result.Return);
            // The completed job no longer counts as queued and waiting for dispatch.
            Assert.Null(await _jobs.GetNextNonDispatchedQueuedJob(Store.Org, "m1", false));
        }

        [Fact]
        public async Task StateChangesAreCompareAndSet()
        {
            var job = await Insert(Store.Job("m1", "test.ping"));
            // The copy still records InQueue, so once the stored job moves to InProgress an update
            // made through the copy finds no match.
            var stale = new JobEntry(job);

            Assert.Equal(1, await _jobs.UpdateJobState(job, JobState.InProgress));
            Assert.Equal(0, await _jobs.UpdateJobState(stale, JobState.Failed));
            Assert.Equal(JobState.InQueue, stale.State);
            Assert.Equal(JobState.InProgress, (await _jobs.GetJobs(JobState.InProgress)).Single().State);
        }

        [Fact]
        public async Task WhileLockedOnlyBlackoutJobsRunInOrder()
        {
            var now = DateTime.Now;
            // Creation times order the queue: the ping three minutes ago, then the two
            // unset_blackout jobs.
            var ping = await Insert(Store.Job("m1", "test.ping"), now.AddMinutes(-3));
            var unset = await Insert(Store.Job("m1", "nisysmgmt.unset_blackout"), now.AddMinutes(-2));
            await Insert(Store.Job("m1", "nisysmgmt.unset_blackout"), now.AddMinutes(-1));

            // With the third argument false the oldest job comes next; with true the ping is
            // passed over for the older unset_blackout job.
            Assert.Equal(ping.Jid, (await _jobs.GetNextNonDispatchedQueuedJob(Store.Org, "m1", false)).Jid);
            Assert.Equal(unset.Jid, (await _jobs.GetNextNonDispatchedQueuedJob(Store.Org, "m1", true)).Jid);
        }

        [Fact]
        public async Task CancelReportsTheJobsItCouldNotCancel()
        {
            var queued = await Insert(Store.Job("m1", "test.ping"));
            var done = await Insert(Store.Job("m2", "test.ping", JobState.Succeeded));
            // One queued job, one finished job and one id that matches nothing.
            var ids = new[] { new SaltJobResourceId(queued.Jid, "m1"), new SaltJobResourceId(done.Jid, "m2"), new SaltJobResourceId("none", "m3") };

            var notCanceled = await _jobs.CancelJobs(ids);

            // Only the finished job is reported; the unknown id is not, and the queued one ends up
            // Canceled.
            Assert.Equal(new[] { ids[1] }, notCanceled);
            Assert.Equal(JobState.Canceled, (await _jobs.GetJob(ids[0])).State);
        }

        [Fact]
        public async Task ListsAndCountsJobs()
        {
            var a = await Insert(Store.Job("m1", "test.ping"));
            await Insert(Store.Job("m2", "pkg.install", JobState.InProgress));
            var refresh = Store.Job("m3", "state.apply", queued: false);
            // A non-queued job flagged _on_connect is what the refresh queries below expect to
            // find.
            refresh.Metadata["_on_connect"] = true;
            await Insert(refresh);

            // Filtering by org, InQueue, test.ping and systems m1 and m2 leaves only the m1 ping,
            // since m2's job is InProgress and a pkg.install.
            Assert.Equal(a.Jid, (await _jobs.GetJobs(Store.Org, null, JobState.InQueue, "test.ping", new[] { "m1", "m2" }, 0, 10)).Single().Jid);
            // With three jobs and no filters, the paged call with 1 and 5 is expected to return
            // two.
            Assert.Equal(2, (await _jobs.GetJobs(null, null, null, null, null, 1, 5)).Count());
            Assert.Equal(new[] { "m3" }, (await _jobs.GetNonDispatchedRefreshJobs(JobState.InQueue)).Select(j => j.Id));
            Assert.Equal(new[] { "m3" }, await _jobs.GetMinionsWithRefreshJobsInState(JobState.InQueue));
            // The m3 refresh job is not a queued job, so only m1 appears here.
            Assert.Equal(new JobMinion(Store.Org, "m1"), Assert.Single(await _jobs.GetMinionsWithQueuedJobsInState(JobState.InQueue)));
            Assert.Equal(2, await _jobs.GetJobsCountInStates(new[] { JobState.InQueue, JobState.InProgress }, new[] { "m1", "m2" }));
        }

        [Fact]
        public async Task KeepsJobMetadata()
        {
            var job = await Insert(Store.Job("m1", "test.ping"));
            var id = new SaltJobResourceId(job.Jid, "m1");

            await _jobs.SetJobMinionBootTime(id, "boot");
            await _jobs.SetJobMinionProcessId(id, 7L);
            await _jobs.SetSystemImageInstalledTime(id, "image");
            await _jobs.UpdateJobProgress(job.Jid, "m1", new Dictionary<string, object> { { "percent", 50L } });

            Assert.Equal("boot", await _jobs.GetJobMinionBootTime(id));
            Assert.Equal(7L, await _jobs.GetJobMinionProcessId(id));
            Assert.Equal("image", await _jobs.GetSystemImageInstalledTime(id));
            // Setting network settings must leave the earlier boot time intact, as the next check
            // shows.
            await _jobs.SetJobMinionNetworkSettings(id, "eth0");
            Assert.Equal("eth0", await _jobs.GetJobMinionNetworkSettings(id));
            Assert.Equal("boot", await _jobs.GetJobMinionBootTime(id));
            Assert.True(await _jobs.SetJobResent(id));
            Assert.False(await _jobs.SetJobResent(id));
            // Progress is kept in metadata under progress_info.
            Assert.Equal(50L, ((IDictionary<string, object>)(await _jobs.GetJob(id)).Metadata["progress_info"])["percent"]);
        }

        [Fact]
        public async Task QueriesOnlyJobsOfAuthorizedSystems()
        {
            await Insert(Store.Job("m1", "test.ping"));
            await Insert(Store.Job("m1", "pkg.install"));
            await Insert(Store.Job("m2", "test.ping"));

            // Only m1 is authorized, so m2's ping is left out although it matches the filter, and
            // m1's pkg.install fails the filter.
            var result = await _jobs.QueryJobs(new[] { "m1" }, new Query { Filter = "Config.Fun.Contains(\"test.ping\")", Projection = "new(Id, Jid)" });

            Assert.Equal("m1", ((dynamic)Assert.Single(result)).Id);
        }

        [Fact]
        public async Task CleansUpJobs()
        {
            var old = Store.Job("m1", "test.ping");
            old.LastUpdatedTimestamp = DateTime.Now.AddDays(-40);
            await Insert(old);
            var kept = await Insert(Store.Job("m1", "test.ping"));
            var removed = await Insert(Store.Job("m2", "test.ping"));
            await Insert(Store.Job("m3", "test.ping"));
            await Insert(Store.Job("m4", "test.ping"));

            // Of five jobs only m4's survives: age removes the 40-day-old one, and the removals
            // take m2's job, all of m3's, and m1's kept job even though that list also holds an id
            // matching nothing.
            await _jobs.RemoveOldJobs(30);
            await _jobs.RemoveJob(new SaltJobResourceId(removed.Jid, "m2"));
            await _jobs.RemoveJobs(Store.Org, new[] { "m3" });
            await _jobs.RemoveJobs(new[] { new SaltJobResourceId("none", "m4"), new SaltJobResourceId(kept.Jid, "m1") });
            // An empty id list must remove nothing and not throw.
            await _jobs.RemoveJobs(Enumerable.Empty<SaltJobResourceId>());

            Assert.Equal(new[] { "m4" }, (await _jobs.GetJobs(JobState.InQueue)).Select(j => j.Id));
        }
    }
}
