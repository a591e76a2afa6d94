/*
 * Holds a stored job record with its ids, state, timestamps, configuration and result, and gives
 * it a copy through Clone plus member-wise equality. Timestamps pass through a one-millisecond
 * Truncate on every assignment. Copies build new configuration and result objects while sharing
 * the state data dictionary.
 */
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using System;
using System.Collections.Generic;
using System.Text;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0
{
    /// <summary>
    /// Represents a serialized Job Resource that is stored in the database.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class JobEntry :
        IEquatable<JobEntry>
    {
        private DateTime _createdTimestamp;
        private DateTime _lastUpdatedTimestamp;

        public string Id { get; set; }

        public string Jid { get; set; }

        /// <summary>
        /// Functions is serialized as fun but takes no part in Equals or the hash.
        /// </summary>
        public object Functions { get; set; }

        public DateTime CreatedTimestamp
        {
            get
            {
                return _createdTimestamp;
            }
            set
            {
                // Passes the value through Truncate with a one-millisecond span, so the
                // constructors and copies see the stored form too.
                _createdTimestamp = value.Truncate(TimeSpan.FromMilliseconds(1));
            }
        }

        public DateTime LastUpdatedTimestamp
        {
            get
            {
                return _lastUpdatedTimestamp;
            }
            set
            {
                _lastUpdatedTimestamp = value.Truncate(TimeSpan.FromMilliseconds(1));
            }
        }

        public Dictionary<string, object> JobStateData { get; set; }

        public int State { get; set; }            

        public JobResultEntry Result { get; set; }

        public JobConfigurationEntry Config { get; set; }

        /// <summary>
        /// Stamps creation with local time and gives a new GUID string as Jid; Id stays null.
        /// </summary>
        public JobEntry()
        {
            CreatedTimestamp = DateTime.Now;
            // Copies the already truncated creation time, so a new job starts with both timestamps
            // equal.
            LastUpdatedTimestamp = CreatedTimestamp;
            Jid = Guid.NewGuid().ToString();
        }        

        /// <summary>
        /// Id, Jid and the timestamps are values or immutable strings; JobStateData is the same
        /// dictionary instance as the source's.
        /// </summary>
        public JobEntry(JobEntry job)
        {
            Id = job.Id;
            Jid = job.Jid;
            CreatedTimestamp = job.CreatedTimestamp;
            JobStateData = job.JobStateData;
            LastUpdatedTimestamp = job.LastUpdatedTimestamp;
            State = job.State;
            // The source must carry a Config, as the configuration copy constructor reads its
            // members.
            Config = new JobConfigurationEntry(job.Config);
            // A null result stays null; otherwise a fresh result entry is built from it.
            Result = job.Result == null ? null : new JobResultEntry(job.Result);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as JobEntry);
        }

        public bool Equals(JobEntry other)
        {
            // JobStateData compares by reference, so entries with separate but equal dictionaries
            // are unequal, while a copy sharing the dictionary stays equal.
            return other != null &&
                    Id == other.Id &&
                    Jid == other.Jid &&
                    JobStateData == other.JobStateData &&
                    CreatedTimestamp == other.CreatedTimestamp &&
                    LastUpdatedTimestamp == other.LastUpdatedTimestamp &&
                    State == other.State &&
                    object.Equals(Config, other.Config) &&
                    object.Equals(Result, other.Result);
        }

        public override int GetHashCode()
        {
            var hashCode = 1438684895;
            // A null Id, Jid, JobStateData, Config or Result hashes as 0, as Equals accepts those
            // nulls, so a new or unfinished job can be hashed.
            hashCode = hashCode * -1521134295 + (Id?.GetHashCode(StringComparison.Ordinal) ?? 0);
            hashCode = hashCode * -1521134295 + (Jid?.GetHashCode(StringComparison.Ordinal) ?? 0);
            hashCode = hashCode * -1521134295 + (JobStateData?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + CreatedTimestamp.GetHashCode();
            hashCode = hashCode * -1521134295 + LastUpdatedTimestamp.GetHashCode();
            hashCode = hashCode * -1521134295 + State.GetHashCode();
            hashCode = hashCode * -1521134295 + (Config?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + (Result?.GetHashCode() ?? 0);
            return hashCode;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("id:").Append(Id);
            sb.Append(" jobId:").Append(Jid);
            sb.Append(" created timestamp:").Append(CreatedTimestamp);
            sb.Append(" lastupdated timestamp:").Append(LastUpdatedTimestamp);
            return sb.ToString();
        }

        /// <summary>
        /// Returns a new JobEntry built by the copy constructor; being virtual, a derived type may
        /// override it.
        /// </summary>
        public virtual object Clone()
        {
            return new JobEntry(this);
        }
    }
}
