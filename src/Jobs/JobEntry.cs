using System;
using System.Collections.Generic;
using System.Text;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// Job entry representing a set of function calls to run as a unit
    /// </summary>
    public class JobEntry : IEquatable<JobEntry>, ICloneable
    {
        private DateTime _createdTimestamp;
        private DateTime _lastUpdatedTimestamp;
        private DateTime? _dispatchedTimestamp;
        private DateTime? _scheduledTimestamp;
        private DateTime? _completingJobTimestamp;

        /// <summary>
        /// Db unique id field
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Unique job id field
        /// </summary>
        public string Jid { get; set; }

        /// <summary>
        /// Timestamp when job was created (default = now)
        /// </summary>
        public DateTime CreatedTimestamp
        {
            get => _createdTimestamp;
            // Timestamps are truncated to whole milliseconds so values round-trip through storage
            // with lower precision and still compare equal.
            set => _createdTimestamp = value.Truncate(TimeSpan.FromMilliseconds(1));
        }

        /// <summary>
        /// Timestamp when job was last updated (default = now)
        /// Updated whenever a target result is updated.
        /// </summary>
        public DateTime LastUpdatedTimestamp
        {
            get => _lastUpdatedTimestamp;
            set => _lastUpdatedTimestamp = value.Truncate(TimeSpan.FromMilliseconds(1));
        }

        /// <summary>
        /// Timestamp when job was dispatched JobEntry and appended to job history
        /// </summary>
        public DateTime? DispatchedTimestamp
        {
            get => _dispatchedTimestamp;
            set
            {
                // A null value is kept as null. Only non-null values are truncated.
                if (value != null)
                {
                    _dispatchedTimestamp = value.Value.Truncate(TimeSpan.FromMilliseconds(1));
                }
                else
                {
                    _dispatchedTimestamp = null;
                }
            }
        }

        /// <summary>
        /// Timestamp when job was scheduled JobEntry and appended to job history
        /// </summary>
        public DateTime? ScheduledTimestamp
        {
            get => _scheduledTimestamp;
            set
            {
                if (value != null)
                {
                    _scheduledTimestamp = value.Value.Truncate(TimeSpan.FromMilliseconds(1));
                }
                else
                {
                    _scheduledTimestamp = null;
                }
            }
        }

        /// <summary>
        /// Timestamp when job was completing and appended to job history
        /// </summary>
        public DateTime? CompletingTimestamp
        {
            get => _completingJobTimestamp;
            set
            {
                if (value != null)
                {
                    _completingJobTimestamp = value.Value.Truncate(TimeSpan.FromMilliseconds(1));
                }
                else
                {
                    _completingJobTimestamp = null;
                }
            }
        }

        /// <summary>
        /// State of job
        /// </summary>
        public JobState State { get; set; }

        /// <summary>
        /// Metadata for job (influences how job should be processed)
        /// Existing supported keys:
        ///     queued: boot controls whether it should go into the queue.
        ///     resend_jid_if_not_running: 
        ///     logging: level options: debug(will print out all the steps when processing queued jobs),
        ///                             trace(will also print out retries on executed job)
        ///                             silence(will not print this job's steps)
        ///     schedule: for cron-based schedule jobs, is the cron expression that schedules the job,
        ///             for example: "0 0 12 1/14 * ? *" runs the job every 2 weeks at 12:00
        ///     _delete_on_success: if the job only takes 1 target and is successful, then the JobHistory entry is not saved after the success.
        ///     _hidden: these jobs shouldn't be visible on the jobs end point. For internal calls ONLY
        ///     _on_connect: flag to run functions directly after device connected and is up
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; }

        /// <summary>
        /// Configuration to use when dispatching the function call
        /// </summary>
        public JobConfigurationEntry Config { get; set; }

        /// <summary>
        /// Result from last function call
        /// </summary>
        public JobResultEntry Result { get; set; }

        /// <summary>
        /// Default constructor
        /// Initializes created and last updated timestamps to now and creates a unique job id
        /// </summary>
        public JobEntry()
        {
            // LastUpdated is taken from the already truncated CreatedTimestamp, so the two start
            // out exactly equal.
            CreatedTimestamp = DateTime.Now;
            LastUpdatedTimestamp = CreatedTimestamp;
            // Each new job gets a random GUID as Jid. Id stays null until it is assigned by
            // storage.
            Jid = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Shallow copy constructor
        /// </summary>
        public JobEntry(JobEntry job)
        {
            Id = job.Id;
            Jid = job.Jid;
            CreatedTimestamp = job.CreatedTimestamp;
            DispatchedTimestamp = job.DispatchedTimestamp;
            ScheduledTimestamp = job.ScheduledTimestamp;
            CompletingTimestamp = job.CompletingTimestamp;
            LastUpdatedTimestamp = job.LastUpdatedTimestamp;
            State = job.State;
            // Metadata is shared by reference, so metadata changes on the copy affect the
            // original.
            Metadata = job.Metadata;
            // Config is copied shallowly; a null Config stays null.
            Config = job.Config == null ? null : new JobConfigurationEntry(job.Config);
            Result = job.Result == null ? null : new JobResultEntry(job.Result);
        }

        public override bool Equals(object obj) => Equals(obj as JobEntry);

        public bool Equals(JobEntry other)
        {
            // Scheduled and Completing timestamps are left out of equality and hashing.
            return other != null &&
                    Id == other.Id &&
                    Jid == other.Jid &&
                    CreatedTimestamp == other.CreatedTimestamp &&
                    DispatchedTimestamp == other.DispatchedTimestamp &&
                    LastUpdatedTimestamp == other.LastUpdatedTimestamp &&
                    State == other.State &&
                    new DeepObjectComparer().Equals(Metadata, other.Metadata) &&
                    Equals(Config, other.Config) &&
                    Equals(Result, other.Result);
        }

        public override int GetHashCode()
        {
            int hashCode = 1438684895;
            // A null Id, Jid, Config or Result hashes as 0, for example before Id is assigned by
            // storage, just as Equals accepts those nulls.
            hashCode = hashCode * -1521134295 + (Id?.GetHashCode(StringComparison.InvariantCulture) ?? 0);
            hashCode = hashCode * -1521134295 + (Jid?.GetHashCode(StringComparison.InvariantCulture) ?? 0);
            hashCode = hashCode * -1521134295 + CreatedTimestamp.GetHashCode();
            hashCode = hashCode * -1521134295 + DispatchedTimestamp.GetHashCode();
            hashCode = hashCode * -1521134295 + LastUpdatedTimestamp.GetHashCode();
            hashCode = hashCode * -1521134295 + State.GetHashCode();
            hashCode = hashCode * -1521134295 + new DeepObjectComparer().GetHashCode(Metadata);
            hashCode = hashCode * -1521134295 + (Config?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + (Result?.GetHashCode() ?? 0);
            return hashCode;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("id:").Append(Id);
            builder.Append(" jobId:").Append(Jid);
            builder.Append(" created timestamp:").Append(CreatedTimestamp);
            builder.Append(" dispatched timestamp:").Append(DispatchedTimestamp);
            builder.Append(" lastupdated timestamp:").Append(LastUpdatedTimestamp);
            return builder.ToString();
        }

        public virtual object Clone()
        {
            return new JobEntry(this);
        }

        /// <summary>
        /// Just copies over the core properties from given job.
        /// </summary>
        public static JobEntry From(JobEntry job)
        {
            // Starts from a fresh Jid and fresh timestamps and leaves Result empty. Only Id,
            // Metadata and Config carry over, and the state is OutOfQueue.
            return new JobEntry
            {
                Id = job.Id,
                Metadata = job.Metadata,
                Config = new JobConfigurationEntry(job.Config),
                State = JobState.OutOfQueue
            };
        }
    }
}
