using MongoDB.Bson.Serialization.Attributes;
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0
{
    /// <summary>
    /// Some additional state data that's kept about the job by the caller that can be specified when querying for the job
    /// </summary>
    [BsonIgnoreExtraElements]
    public class JobStateDataEntry :
        IEquatable<JobStateDataEntry>
    {
        public string BootTime { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as JobStateDataEntry);
        }

        public bool Equals(JobStateDataEntry other)
        {
            // BootTime must be non-null on this side; the comparison is ordinal and
            // case-sensitive.
            return other != null && BootTime.Equals(other.BootTime, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return 1353091168 + BootTime.GetHashCode(StringComparison.Ordinal);
        }
    }
}
