/*
 * Storage contract for job entries, addressed either by SaltJobResourceId or by org, minion and
 * job ids. It covers inserting jobs, moving them between JobState values, stamping dispatch,
 * resend, scheduling and completion markers, paging and querying, and removing jobs singly, in
 * bulk or by age. Per-job minion facts are kept as setter and getter pairs.
 */
using NationalInstruments.SystemsManagementService.Infrastructure.Model;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    public interface IJobsDataStore
    {
        Task<long> MarkJobAsCompleted(JobResultData result, JobState state);

        Task<long> UpdateJobState(JobEntry job, JobState state);

        Task InsertJobs(IEnumerable<JobEntry> jobs);

        Task<IEnumerable<JobEntry>> GetJobs(JobState state);

        Task<long> GetJobsCountInStates(IEnumerable<JobState> states, IEnumerable<string> minions);

        /// <summary>
        /// skip and take page through the matching entries; state is nullable, so callers can leave
        /// it unset.
        /// </summary>
        Task<IEnumerable<JobEntry>> GetJobs(string orgId, string jobId, JobState? state, string function, IEnumerable<string> minionIds, int skip, int take);

        Task<IEnumerable<SaltJobResourceId>> CancelJobs(IEnumerable<SaltJobResourceId> resourceIds);

        /// <summary>
        /// Each of these pairs stores a value on one job and reads the same value back from it.
        /// </summary>
        Task SetJobMinionBootTime(SaltJobResourceId job, string bootTime);
        Task<string> GetJobMinionBootTime(SaltJobResourceId job);

        Task<long> GetJobMinionProcessId(SaltJobResourceId job);
        Task SetJobMinionProcessId(SaltJobResourceId job, long processId);

        Task SetSystemImageInstalledTime(SaltJobResourceId job, string systemImageInstalledTime);
        Task<string> GetSystemImageInstalledTime(SaltJobResourceId job);

        Task SetJobMinionNetworkSettings(SaltJobResourceId job, object networkSettings);
        Task<object> GetJobMinionNetworkSettings(SaltJobResourceId job);

        Task<JobEntry> GetJob(SaltJobResourceId job);

        Task<bool> SetJobDispatchTimestamp(JobEntry job);

        Task<bool> SetJobResent(SaltJobResourceId job);

        Task<bool> SetJobScheduledToRunTimestamp(JobEntry job);

        Task<bool> SetCompletingJobTimestamp(JobEntry job);

        Task<JobEntry> GetNextNonDispatchedQueuedJob(string orgId, string minionId, bool isLocked);

        Task<IEnumerable<JobEntry>> GetQueuedJobsInProgress(string orgId, string minionId);

        Task<IEnumerable<JobEntry>> GetNonDispatchedRefreshJobs(JobState state);

        Task RemoveJobs(string orgId, IEnumerable<string> minionIds);

        /// <summary>
        /// Takes the authorized minion ids alongside the query and returns untyped results.
        /// </summary>
        Task<IEnumerable<dynamic>> QueryJobs(IEnumerable<string> authorizedMinions, Query query);

        Task RemoveJob(SaltJobResourceId job);

        Task RemoveJobs(IEnumerable<SaltJobResourceId> jobs);

        Task UpdateJobProgress(string jobId, string minionId, dynamic newProgressInfo);

        /// <summary>
        /// Gets a collection of previously dispatched jobs by their resource ids
        /// </summary>
        Task<IEnumerable<JobEntry>> GetDispatchedJobs(IEnumerable<SaltJobResourceId> jobs);

        /// <summary>
        /// Gets a list of dispatched jobs by state.
        /// </summary>
        Task<IEnumerable<JobEntry>> GetDispatchedJobs(JobState state);

        /// <summary>
        /// Gets a list of dispatched jobs given an organization, minion and job state
        /// </summary>
        Task<IEnumerable<JobEntry>> GetDispatchedJobs(string orgId, string minionId, JobState state);

        /// <summary>
        /// Removes the stale completed jobs
        /// </summary>
        /// <param name="days">Number of days from the end time of the job</param>
        Task RemoveOldJobs(int days);

        /// <summary>
        /// Returns JobMinion entries, while the refresh variant returns bare minion id strings.
        /// </summary>
        Task<IEnumerable<JobMinion>> GetMinionsWithQueuedJobsInState(JobState state);

        Task<IEnumerable<string>> GetMinionsWithRefreshJobsInState(JobState state);
    }
}
