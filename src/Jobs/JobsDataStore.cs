/*
 * Stores and queries job entries for each minion through one injected data provider; each entry is
 * keyed by its job id (Jid) and minion id (Id). Most state changes are conditional updates: the
 * match includes the state or timestamp the caller expects, and the returned count (usually
 * checked for exactly 1) tells whether this call won. Per-job values such as org id, queued and
 * on-connect flags, boot time and process id live in the entry's Metadata dictionary. Filters
 * covering several job/minion pairs are built as expression trees, with their parameters rebound
 * so the provider can translate them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NationalInstruments.Skyline.DataStore;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Expressions;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemsManagementService.Infrastructure.Model;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// Data store for Job Entries
    /// </summary>
    public class JobsDataStore : IJobsDataStore
    {
        /// <summary>
        /// Every read, write, count and delete in this class goes through this provider; the class
        /// keeps no other state.
        /// </summary>
        private readonly ISelectableDataProvider<JobEntry> _dataProvider;

        /// <summary>
        /// Initializes a new instance of the <see cref="JobsDataStore"/> class.
        /// </summary>
        /// <param name="dataProvider">DataProvider to use for the Job Entries collection</param>
        public JobsDataStore(ISelectableDataProvider<JobEntry> dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <inheritdoc />
        public async Task<long> MarkJobAsCompleted(JobResultData result, JobState state)
        {
            // The match also requires InProgress, so a job that is already finished, canceled or
            // still queued is left alone and the call returns 0.
            Expression<Func<JobEntry, bool>> completeJob =
                job => job.Jid == result.Jid && job.Id == result.Id &&
                       job.State == JobState.InProgress;
            // Update appends another LastUpdatedTimestamp change to this same Changes instance,
            // because updateTimeStamp is true.
            var changes = new Changes<JobEntry>()
                .Add(job => job.Result, ToJobResultEntry(result))
                .Add(job => job.State, state)
                .Add(job => job.LastUpdatedTimestamp, DateTime.Now);
            // The count is the number of entries the provider changed; callers can read 0 as "not
            // found or not in progress".
            return await Update(completeJob, changes, updateTimeStamp: true);
        }

        /// <summary>
        /// Copies only the return code, return value and success flag; nothing else in
        /// JobResultData is stored.
        /// </summary>
        private JobResultEntry ToJobResultEntry(JobResultData result)
        {
            return new JobResultEntry()
            {
                Retcode = result.RetCode,
                Return = result.Return,
                Success = result.Success
            };
        }

        /// <inheritdoc />
        public async Task<long> UpdateJobState(JobEntry job, JobState state)
        {
            // One timestamp is captured so the value written to the store and the value copied
            // onto the caller's object come from the same instant.
            var timestamp = DateTime.Now;

            // Matching on job.State as the caller last read it makes this a compare-and-set.
            // Example: the caller holds the job as InQueue, but another writer has already moved
            // it to InProgress; nothing matches, the count is 0 and the in-memory job is not
            // touched.
            Expression<Func<JobEntry, bool>> update =
                j => j.Jid == job.Jid && j.Id == job.Id &&
                     j.State == job.State;

            var changes = new Changes<JobEntry>()
                .Add(jobEntry => jobEntry.State, state)
                .Add(jobEntry => jobEntry.LastUpdatedTimestamp, timestamp);

            var count = await Update(update, changes, updateTimeStamp: true);

            // The caller's object is synced only when exactly one entry changed, so after a failed
            // update it still shows the state it had before the call.
            if (count == 1)
            {
                job.State = state;
                job.LastUpdatedTimestamp = timestamp;
            }

            return count;
        }

        /// <inheritdoc />
        public async Task<bool> SetJobDispatchTimestamp(JobEntry job)
        {
            var timestamp = DateTime.Now;

            // Requiring DispatchedTimestamp to be null means only the first call can stamp the
            // job; a second call for the same job matches nothing and returns false.
            var count = await _dataProvider.Update(
                match: item => item.Id == job.Id && item.Jid == job.Jid && item.DispatchedTimestamp == null,
                changes: new Changes<JobEntry>()
                    .Add(item => item.DispatchedTimestamp, timestamp)
                    .Add(item => item.LastUpdatedTimestamp, timestamp));

            if (count == 1)
            {
                // Only the dispatch time is copied back to the caller's object; its
                // LastUpdatedTimestamp stays as it was read.
                job.DispatchedTimestamp = timestamp;
                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public async Task<bool> SetJobScheduledToRunTimestamp(JobEntry job)
        {
            var timestamp = DateTime.Now;

            //  Scheduled timestamp should not be updated if:
            // - The job is already dispatched (Resource Timeout will handle it)
            // - It has been scheduled for less than 5 minutes (Keeping the current state)
            var updated = await _dataProvider.Update(
                match: item => item.Id == job.Id && item.Jid == job.Jid && item.DispatchedTimestamp == null &&
                    (item.ScheduledTimestamp == null || item.ScheduledTimestamp < DateTime.Now.AddMinutes(-5)),
                changes: new Changes<JobEntry>()
                    .Add(item => item.ScheduledTimestamp, timestamp)
                    .Add(item => item.LastUpdatedTimestamp, timestamp));

            return updated == 1;
        }

        /// <inheritdoc />
        public async Task<bool> SetCompletingJobTimestamp(JobEntry job)
        {
            // CompletingTimestamp is written and compared in UTC, whereas the other timestamp
            // setters in this class use local time.
            var timestamp = DateTime.UtcNow;

            //  Completing Job timestamp should not be updated if:
            // - It has been completing for less than 10 minutes, meaning that the service is already trying to process that job.
            var updated = await _dataProvider.Update(
                match: item => item.Id == job.Id && item.Jid == job.Jid &&
                    (item.CompletingTimestamp == null || item.CompletingTimestamp <= DateTime.UtcNow.AddMinutes(-10)),
                changes: new Changes<JobEntry>()
                    .Add(item => item.CompletingTimestamp, timestamp)
                    .Add(item => item.LastUpdatedTimestamp, timestamp));

            return updated == 1;
        }

        /// <inheritdoc />
        public async Task<JobEntry> GetNextNonDispatchedQueuedJob(string orgId, string minionId, bool isLocked)
        {
            // This is the first undispatched queued job for the org and minion in CreatedTimestamp
            // order whose state is InQueue or OutOfQueue.
            var nextJob = await GetFirstNonDispatchedQueuedJob(orgId, minionId);
            // When the minion is not locked, that job is the answer, and so is null when no such
            // job exists.
            if (!isLocked || nextJob == null)
            {
                return nextJob;
            }

            // While locked, the first job may still go out if its functions include setting or
            // unsetting the blackout.
            if (nextJob.Config.Fun.Contains(JobMetadataConstants.UnsetMinionBlackoutFunctionName) ||
                nextJob.Config.Fun.Contains(JobMetadataConstants.SetMinionBlackoutFunctionName))
            {
                return nextJob;
            }

            // Otherwise only a queued, undispatched unset-blackout job may run. That search is not
            // limited to InQueue or OutOfQueue; it excludes only Canceled, and it returns null
            // when none exists.
            return await GetFirstUnlockLockJobIfAvailable(orgId, minionId);
        }

        /// <inheritdoc />
        public async Task RemoveJobs(string orgId, IEnumerable<string> minionIds)
        {
            // Entries of the listed minions are deleted when their org id matches, and also when
            // they have no Metadata or no org id key, whatever orgId is. An empty minionIds
            // deletes nothing.
            await _dataProvider.Delete(job => minionIds.Contains(job.Id) &&
                                              (job.Metadata == null ||
                                               !job.Metadata.ContainsKey(JobMetadataConstants.OrgIdMetadataKey) ||
                                               (string)job.Metadata[JobMetadataConstants.OrgIdMetadataKey] == orgId));
        }

        /// <inheritdoc />
        public async Task InsertJobs(IEnumerable<JobEntry> jobs)
        {
            await _dataProvider.Insert(jobs);
        }

        /// <summary>
        /// This mutates the Changes instance it is given. Every caller in this class leaves
        /// updateTimeStamp true.
        /// </summary>
        private async Task<long> Update(Expression<Func<JobEntry, bool>> match, Changes<JobEntry> changes,
            bool updateTimeStamp = true)
        {
            if (updateTimeStamp)
            {
                changes.Add(job => job.LastUpdatedTimestamp, DateTime.Now);
            }

            return await _dataProvider.Update(match, changes);
        }

        /// <inheritdoc />
        public Task<IEnumerable<JobEntry>> GetJobs(JobState state)
        {
            // No paging; every entry in the state is returned.
            return _dataProvider.Get(job => job.State == state);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<JobEntry>> GetJobs(string orgId, string jobId, JobState? state,
            string function, IEnumerable<string> minionIds, int skip, int take)
        {
            // Starting from an always-true predicate lets each supplied filter be ANDed on. With
            // every filter null, the query returns all jobs, limited only by skip and take.
            Expression<Func<JobEntry, bool>> query = job => true;

            if (jobId != null)
                query = query.And(job => jobId == job.Jid);

            if (state != null)
                query = query.And(job => state == job.State);

            if (function != null)
                query = query.And(job => job.Config.Fun.Contains(function));

            // orgId is applied only together with minionIds. When minionIds is null, jobs from
            // every org are returned; when it is empty, nothing matches.
            if (minionIds != null)
                query = query.And(job => orgId == (string)job.Metadata[JobMetadataConstants.OrgIdMetadataKey] && minionIds.Contains(job.Id));

            return await _dataProvider.Get(
                query,
                new PaginationQuery(skip, take));
        }

        /// <inheritdoc />
        public async Task SetJobMinionBootTime(SaltJobResourceId job, string bootTime)
        {
            await SetJobMinionMetadata(job.JobId, job.MinionId, JobMetadataConstants.MinionBootTimeMetadataKey, bootTime);
        }

        /// <inheritdoc />
        public async Task<string> GetJobMinionBootTime(SaltJobResourceId job)
        {
            // "as string" yields null when no entry matches or when the stored value is not a
            // string.
            return await GetJobMinionMetadata(job.JobId, job.MinionId, JobMetadataConstants.MinionBootTimeMetadataKey) as string;
        }

        /// <inheritdoc />
        public async Task SetJobMinionProcessId(SaltJobResourceId job, long processId)
        {
            await SetJobMinionMetadata(job.JobId, job.MinionId, JobMetadataConstants.MinionProcessIdMetadataKey, processId);
        }

        /// <inheritdoc />
        public async Task<long> GetJobMinionProcessId(SaltJobResourceId job)
        {
            var result = await GetJobMinionMetadata(job.JobId, job.MinionId, JobMetadataConstants.MinionProcessIdMetadataKey);
            // Unboxing succeeds only when the provider returns a boxed long. A missing entry or
            // value is null, and unboxing it throws.
            return (long)result;
        }

        public async Task SetSystemImageInstalledTime(SaltJobResourceId job, string systemImageInstalledTime)
        {
            await SetJobMinionMetadata(job.JobId, job.MinionId, JobMetadataConstants.MinionSystemImageInstalledTimeMetadataKey, systemImageInstalledTime);
        }

        public async Task<string> GetSystemImageInstalledTime(SaltJobResourceId job)
        {
            // Like the boot time getter, this returns null for a missing entry or a non-string
            // value.
            return await GetJobMinionMetadata(job.JobId, job.MinionId, JobMetadataConstants.MinionSystemImageInstalledTimeMetadataKey) as string;
        }
        /// <inheritdoc />
        public async Task SetJobMinionNetworkSettings(SaltJobResourceId job, object networkSettings)
        {
            // The settings object is stored as given under its metadata key and replaces any
            // earlier value.
            await SetJobMinionMetadata(job.JobId, job.MinionId, JobMetadataConstants.MinionNetworkSettingsMetadataKey, networkSettings);
        }

        /// <inheritdoc />
        public async Task<object> GetJobMinionNetworkSettings(SaltJobResourceId job)
        {
            return await GetJobMinionMetadata(job.JobId, job.MinionId, JobMetadataConstants.MinionNetworkSettingsMetadataKey);
        }

        /// <inheritdoc />
        public async Task<JobEntry> GetJob(SaltJobResourceId job)
        {
            // When no entry matches, FirstOrDefault returns null.
            var jobs = await _dataProvider.Get(jobItem => jobItem.Jid == job.JobId && jobItem.Id == job.MinionId);
            return jobs.FirstOrDefault();
        }

        /// <inheritdoc />
        public Task<bool> SetJobResent(SaltJobResourceId job)
        {
            // The update matches only while the resent flag is absent or not yet true, so the
            // first call returns true and repeat calls return false.
            return SetJobMinionMetadataAtomically(job.JobId, job.MinionId, JobMetadataConstants.ResentMetadataKey, true);
        }

        /// <inheritdoc />
        public async Task UpdateJobProgress(string jobId, string minionId, object newProgressInfo)
        {
            // This fixed key is overwritten on each call, so only the latest progress info is
            // kept.
            await SetJobMinionMetadata(jobId, minionId, "progress_info", newProgressInfo);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<JobEntry>> GetDispatchedJobs(IEnumerable<SaltJobResourceId> jobs)
        {
            var jobIds = jobs.Select(id => id.JobId);
            // Matching by Jid alone can return entries of other minions for the same job, so the
            // result is narrowed in memory below.
            var dispatchedJobs = await _dataProvider.Get(job => jobIds.Contains(job.Jid) && job.DispatchedTimestamp != null);
            // This keeps only entries whose (Jid, Id) pair appears in jobs, compared with
            // SaltJobResourceId's own equality. The jobs sequence is enumerated again for each
            // entry.
            return dispatchedJobs.Where(job => jobs.Contains(new SaltJobResourceId { JobId = job.Jid, MinionId = job.Id }));
        }

        /// <inheritdoc />
        public Task<IEnumerable<JobEntry>> GetDispatchedJobs(JobState state)
        {
            return _dataProvider.Get(job => job.DispatchedTimestamp != null && job.State == state);
        }

        /// <inheritdoc />
        public Task<IEnumerable<JobEntry>> GetDispatchedJobs(string orgId, string minionId, JobState state)
        {
            // The org id is read from Metadata with a cast, so only entries whose org id equals
            // orgId are returned.
            return _dataProvider.Get(job => job.DispatchedTimestamp != null && job.State == state && job.Id == minionId && orgId == (string)job.Metadata[JobMetadataConstants.OrgIdMetadataKey]);
        }

        private async Task SetJobMinionMetadata(string jobId, string minionId, string metadataKey, object metadataValue)
        {
            // The write is unconditional: any existing value under the key is replaced and nothing
            // is returned, even when no entry matches.
            await _dataProvider.Update(
                match: job => job.Jid == jobId && job.Id == minionId,
                changes: new Changes<JobEntry>()
                    .Add(job => job.Metadata[metadataKey], metadataValue)
                    .Add(job => job.LastUpdatedTimestamp, DateTime.Now));
        }

        private async Task<bool> SetJobMinionMetadataAtomically(string jobId, string minionId, string metadataKey, object metadataValue)
        {
            // The match skips entries whose metadata already holds the value, so a repeated call
            // changes nothing and reports false.
            var result = await _dataProvider.Update(
                match: job => job.Jid == jobId && job.Id == minionId && (!job.Metadata.ContainsKey(metadataKey) || job.Metadata[metadataKey] != metadataValue),
                changes: new Changes<JobEntry>()
                    .Add(job => job.Metadata[metadataKey], metadataValue)
                    .Add(job => job.LastUpdatedTimestamp, DateTime.Now));

            return result == 1;
        }

        private async Task<object> GetJobMinionMetadata(string jobId, string minionId, string metadataKey)
        {
            // The select projects just the metadata value; FirstOrDefault gives null when no entry
            // matches.
            var jobs = await _dataProvider.Get(job => job.Jid == jobId && job.Id == minionId, job => job.Metadata[metadataKey]);
            return jobs.FirstOrDefault();
        }

        private async Task<JobEntry> GetFirstUnlockLockJobIfAvailable(string orgId, string minionId)
        {
            // The result is a page of one from the matching entries sorted by CreatedTimestamp, so
            // at most one entry is fetched.
            var jobs = await _dataProvider.Get(item => orgId == (string)item.Metadata[JobMetadataConstants.OrgIdMetadataKey] &&
                                                 item.Id == minionId &&
                                                 item.Config.Fun.Contains(JobMetadataConstants.UnsetMinionBlackoutFunctionName) &&
                                                 item.State != JobState.Canceled &&
                                                 item.Metadata.ContainsKey(JobMetadataConstants.QueuedMetadataKey) &&
                                                 (bool)item.Metadata[JobMetadataConstants.QueuedMetadataKey] &&
                                                 item.DispatchedTimestamp == null,
                new OrderByQuery<JobEntry>(item => item.CreatedTimestamp),
                new PaginationQuery(0, 1));

            return jobs.FirstOrDefault();
        }

        private async Task<JobEntry> GetFirstNonDispatchedQueuedJob(string orgId, string minionId)
        {
            // InQueue and OutOfQueue both count here. The queued flag must be present and true,
            // and the job must not have been dispatched yet.
            var jobs = await _dataProvider.Get(item => orgId == (string)item.Metadata[JobMetadataConstants.OrgIdMetadataKey] &&
                                                 item.Id == minionId &&
                                                 (item.State == JobState.InQueue || item.State == JobState.OutOfQueue) &&
                                                 item.Metadata.ContainsKey(JobMetadataConstants.QueuedMetadataKey) &&
                                                 (bool)item.Metadata[JobMetadataConstants.QueuedMetadataKey] &&
                                                 item.DispatchedTimestamp == null,
                new OrderByQuery<JobEntry>(item => item.CreatedTimestamp),
                new PaginationQuery(0, 1));

            return jobs.FirstOrDefault();
        }

        /// <inheritdoc />
        public Task<IEnumerable<JobEntry>> GetQueuedJobsInProgress(string orgId, string minionId)
        {
            // These are the queued jobs of one minion in the given org that are currently running.
            // Non-queued jobs are not included.
            return _dataProvider.Get(item => orgId == (string)item.Metadata[JobMetadataConstants.OrgIdMetadataKey] &&
                               item.Id == minionId &&
                               item.State == JobState.InProgress &&
                               item.Metadata.ContainsKey(JobMetadataConstants.QueuedMetadataKey) &&
                               (bool)item.Metadata[JobMetadataConstants.QueuedMetadataKey]);
        }

        /// <inheritdoc />
        public Task<IEnumerable<JobEntry>> GetNonDispatchedRefreshJobs(JobState state)
        {
            // These are on-connect jobs in the given state that have not been dispatched, for
            // every minion.
            return _dataProvider.Get(item => item.State == state &&
                               item.DispatchedTimestamp == null &&
                               item.Metadata.ContainsKey(JobMetadataConstants.OnConnectMetadataKey) &&
                               (bool)item.Metadata[JobMetadataConstants.OnConnectMetadataKey]);
        }

        /// <inheritdoc />
        public Task<long> GetJobsCountInStates(IEnumerable<JobState> states, IEnumerable<string> minions)
        {
            // A job is counted when its state is among states and its Config.Tgt contains any
            // listed minion. An empty list for states or minions gives 0.
            return _dataProvider.Count(job => states.Contains(job.State) && minions.Any(job.Config.Tgt.Contains));
        }

        /// <inheritdoc />
        public async Task<IEnumerable<SaltJobResourceId>> CancelJobs(IEnumerable<SaltJobResourceId> resourceIds)
        {
            // This lambda's parameter is shared by every combined filter below, so all of their
            // bodies refer to the same job.
            Expression<Func<JobEntry, bool>> jobCanBeCanceledFilter = job
                => job.State == JobState.InProgress || job.State == JobState.InQueue;
            // The OR over the requested pairs is rebound onto that parameter so it can be ANDed
            // with the state check.
            var isAnyOfJobsResourcesFilter = CreateIsAnyOfJobsResourceExpression(resourceIds, jobCanBeCanceledFilter.Parameters.First());

            // The combined filter matches requested pairs that are InProgress or InQueue; other
            // states are not canceled.
            var jobsToBeCanceledFilter = Expression.Lambda(
                    Expression.AndAlso(isAnyOfJobsResourcesFilter, jobCanBeCanceledFilter.Body),
                    jobCanBeCanceledFilter.Parameters.First())
                as Expression<Func<JobEntry, bool>>;
            var count = await Update(jobsToBeCanceledFilter, new Changes<JobEntry>()
                .Add(item => item.State, JobState.Canceled)
                .Add(item => item.LastUpdatedTimestamp, DateTime.Now));

            // If every requested job was canceled, nothing is reported. Example: three ids and
            // three entries updated returns an empty result. With no ids the filter is constant
            // false, the count 0 equals 0, and the result is also empty.
            if (count == resourceIds.Count())
            {
                return Enumerable.Empty<SaltJobResourceId>();
            }

            // After the update, requested entries still not Canceled are those that were in
            // another state. Rebinding puts this body on the shared parameter; otherwise the
            // lambda would refer to an unbound parameter.
            Expression<Func<JobEntry, bool>> jobNotCanceledFilter = job
                => job.State != JobState.Canceled;
            var jobNotCanceledBody = ParameterRebinder.ReplaceParameters(
                new Dictionary<ParameterExpression, ParameterExpression>
                {
                    { jobNotCanceledFilter.Parameters.First(), jobCanBeCanceledFilter.Parameters.First() }
                },
                jobNotCanceledFilter.Body);
            var jobsNotCanceledFilter = Expression.Lambda(
                Expression.AndAlso(isAnyOfJobsResourcesFilter, jobNotCanceledBody),
                jobCanBeCanceledFilter.Parameters.First())
                as Expression<Func<JobEntry, bool>>;
            // Each remaining entry is projected to Jid followed by Id as one string, so it can be
            // compared with the requested pairs.
            var notCanceledJobs = await _dataProvider.Get(jobsNotCanceledFilter,
                job => job.Jid + job.Id);
            // Requested ids that have no stored entry do not appear in the result, and neither do
            // ids that were already Canceled.
            return resourceIds.Where(resource => notCanceledJobs.Contains(resource.JobId + resource.MinionId));
        }

        /// <inheritdoc />
        public Task<IEnumerable<object>> QueryJobs(IEnumerable<string> authorizedMinions, Model.Query query)
        {
            // The caller's query object is changed in place when its filter is empty.
            if (string.IsNullOrEmpty(query.Filter))
                query.Filter = QueryExtensions.CreateDefaultFilter();

            // Whatever filter expression the query yields is ANDed with a minion-id constraint, so
            // results stay within the authorized minions.
            query.FilterExpressionTransform = e =>
            {
                Expression<Func<JobEntry, bool>> constrainJobsByAuthorizedMinions = job => authorizedMinions.Contains(job.Id);

                return PredicateBuilder.And(constrainJobsByAuthorizedMinions, e as Expression<Func<JobEntry, bool>>);
            };

            return QueryExtensions.Execute(query, _dataProvider);
        }

        /// <inheritdoc />
        public async Task RemoveJob(SaltJobResourceId job)
        {
            await _dataProvider.Delete(j => j.Jid == job.JobId && j.Id == job.MinionId);
        }

        /// <inheritdoc />
        public async Task RemoveJobs(IEnumerable<SaltJobResourceId> jobs)
        {
            // The guard is needed because the single-argument overload below calls First(), which
            // throws on an empty sequence.
            if (!jobs.Any())
            {
                return;
            }

            await _dataProvider.Delete(CreateIsAnyOfJobsResourceExpression(jobs));
        }

        /// <inheritdoc />
        public async Task RemoveOldJobs(int days)
        {
            // The cutoff uses local time. Example: with days = 30, entries last updated 30 or more
            // days ago are deleted; days = 0 deletes everything updated up to now.
            var date = DateTime.Now - TimeSpan.FromDays(days);
            await _dataProvider.Delete(job => job.LastUpdatedTimestamp <= date);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<JobMinion>> GetMinionsWithQueuedJobsInState(JobState state)
        {
            // One JobMinion is projected for each matching job, so a minion with several queued
            // jobs appears several times until Distinct below.
            var minionIdsForQueuedJobs = await _dataProvider.Get(
                query: job => job.State == state &&
                              job.Metadata.ContainsKey(JobMetadataConstants.QueuedMetadataKey) &&
                              (bool)job.Metadata[JobMetadataConstants.QueuedMetadataKey],
                selectQuery: job => new JobMinion
                {
                    MinionId = job.Id,
                    OrgId = (string)job.Metadata[JobMetadataConstants.OrgIdMetadataKey]
                });

            // Use distinct because the result could have the same minion id more than once
            return minionIdsForQueuedJobs.Distinct();
        }

        private Expression CreateIsAnyOfJobsResourceExpression(IEnumerable<SaltJobResourceId> saltJobResourceIds,
            ParameterExpression jobParameterExpression)
        {
            var parameters = new List<ParameterExpression>();
            // Starting from constant false makes the result false || pair1 || pair2 ...; an empty
            // input leaves just false, which matches nothing.
            Expression isAnyOfJobsResourcesExpression = Expression.Constant(false);

            foreach (var resource in saltJobResourceIds)
            {
                // Each iteration builds a new lambda with its own parameter and captures that
                // iteration's resource, so every pair keeps its own ids.
                var jobResourceCriteria = (Expression<Func<JobEntry, bool>>)(job => job.Jid == resource.JobId && job.Id == resource.MinionId);
                isAnyOfJobsResourcesExpression = Expression.OrElse(isAnyOfJobsResourcesExpression, jobResourceCriteria.Body);
                parameters.AddRange(jobResourceCriteria.Parameters);
            }

            // The parameters are all distinct, so ToDictionary sees no duplicate keys; every one
            // is replaced by the supplied parameter, leaving a single-parameter body.
            return ParameterRebinder.ReplaceParameters(parameters.ToDictionary(param => param, param => jobParameterExpression), isAnyOfJobsResourcesExpression);
        }

        private Expression<Func<JobEntry, bool>> CreateIsAnyOfJobsResourceExpression(IEnumerable<SaltJobResourceId> saltJobResourceIds)
        {
            // The first pair is built here and the rest are delegated. Example: for
            // [(j1,m1),(j2,m2)] the result is (false || (Jid==j2 && Id==m2)) || (Id==m1 &&
            // Jid==j1). An empty input throws at First().
            Expression<Func<JobEntry, bool>> jobResourceCriteria = (job) => job.Id == saltJobResourceIds.First().MinionId && job.Jid == saltJobResourceIds.First().JobId;
            var isAnyOfJobsResourcesExpression = CreateIsAnyOfJobsResourceExpression(saltJobResourceIds.Skip(1), jobResourceCriteria.Parameters.First());
            return Expression.Lambda(Expression.OrElse(isAnyOfJobsResourcesExpression, jobResourceCriteria.Body),
            jobResourceCriteria.Parameters.First()) as Expression<Func<JobEntry, bool>>;
        }

        /// <summary>
        /// No Distinct is applied here, so a minion with several matching refresh jobs appears once
        /// per job.
        /// </summary>
        public Task<IEnumerable<string>> GetMinionsWithRefreshJobsInState(JobState state)
        {
            return _dataProvider.Get(
                query: item => item.State == state &&
                               item.Metadata.ContainsKey(JobMetadataConstants.OnConnectMetadataKey) &&
                               (bool)item.Metadata[JobMetadataConstants.OnConnectMetadataKey],
                selectQuery: item => item.Id);
        }
    }
}
