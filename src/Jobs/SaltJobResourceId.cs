using System;
using System.Text;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// A class representing the Resource Id of a minion job.
    /// MinionId is required because if a job is sent to more than one minion the JobId will be the same.
    /// </summary>
    public class SaltJobResourceId :
        IEquatable<SaltJobResourceId>
    {
        public SaltJobResourceId()
        {
        }

        public SaltJobResourceId(string jobId, string minionId)
        {
            JobId = jobId;
            MinionId = minionId;
        }        

        public string JobId { get; set; }
        public string MinionId { get; set; }

        public bool Equals(SaltJobResourceId other)
        {
            // Names are compared ordinally, so two ids are equal only when both the job and the
            // minion match.
            return other != null &&
                    JobId == other.JobId &&
                    MinionId == other.MinionId;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is SaltJobResourceId))
            {
                return false;
            }
            var data = (SaltJobResourceId)obj;
            return Equals(data);
        }

        /// <summary>
        /// Both ids must be non-null here, or GetHashCode throws. The multiplier combines the two
        /// fields so that swapping the job and minion values gives a different hash.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 1438684895;
            hashCode = hashCode * -1521134295 + JobId.GetHashCode(StringComparison.InvariantCulture);
            hashCode = hashCode * -1521134295 + MinionId.GetHashCode(StringComparison.InvariantCulture);
            return hashCode;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            // The output has the form <jobId:X, minionId:Y>.
            builder.Append("<jobId:").Append(JobId);
            builder.Append(", minionId:").Append(MinionId).Append('>');
            return builder.ToString();
        }
    }
}
