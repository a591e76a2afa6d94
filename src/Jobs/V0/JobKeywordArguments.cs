using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0
{
    /// <summary>
    /// Metadata that can be included as keyword-arguments to a minion job's invocation, which the minion caches in this
    /// object too.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class JobKeywordArguments :
        System.IEquatable<JobKeywordArguments>
    {
        public Dictionary<string, object> Metadata { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as JobKeywordArguments);
        }

        public bool Equals(JobKeywordArguments other)
        {
            // Metadata is compared by content through DeepObjectComparer instead of by dictionary
            // reference.
            return other != null && new DeepObjectComparer().Equals(Metadata, other.Metadata);
        }

        public override int GetHashCode()
        {
            return 1353091168 + new DeepObjectComparer().GetHashCode(Metadata);
        }
    }
}
