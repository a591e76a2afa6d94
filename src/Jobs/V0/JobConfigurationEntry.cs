/*
 * Holds a minion job's declaration (target, function, arguments, user and keyword metadata) and
 * gives it content-based equality and hashing, so matching configurations compare equal.
 */
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0
{
    /// <summary>
    /// Represents a declaration of a minion job.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class JobConfigurationEntry :
        IEquatable<JobConfigurationEntry>
    {
        public JobConfigurationEntry()
        {
        }

        public object Tgt { get; set; }

        public object Fun { get; set; }

        public List<object> Arg { get; set; }

        public string User { get; set; }

        public JobKeywordArguments JobKeywordArguments { get; set; }

        /// <summary>
        /// Copies references only: the Arg list and the JobKeywordArguments instance stay shared
        /// with the source, so a change made through one entry shows in the other. The source must
        /// not be null.
        /// </summary>
        public JobConfigurationEntry(JobConfigurationEntry configuration)
        {
            User = configuration.User;
            Tgt = configuration.Tgt;
            Fun = configuration.Fun;
            Arg = configuration.Arg;
            JobKeywordArguments = configuration.JobKeywordArguments;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as JobConfigurationEntry);
        }

        /// <summary>
        /// User compares by ordinal string equality and the keyword arguments through their own
        /// Equals; a null other returns false.
        /// </summary>
        public bool Equals(JobConfigurationEntry other)
        {
            // JobKeywordArguments, Tgt, Fun and Arg are compared by content, as they are hashed.
            return other != null &&
                    User == other.User &&
                    object.Equals(JobKeywordArguments, other.JobKeywordArguments) &&
                    new DeepObjectComparer().Equals(Tgt, other.Tgt) &&
                    new DeepObjectComparer().Equals(Fun, other.Fun) &&
                    Arg.EnumerableEqual(other.Arg, new DeepObjectComparer());
        }

        /// <summary>
        /// Combines the same five members Equals uses, in a fixed order, by multiplying the running
        /// value by -1521134295 and adding the next member's hash; the multiplication wraps on
        /// overflow in an unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -291644342;
            // A null User or JobKeywordArguments hashes as 0.
            hashCode = hashCode * -1521134295 + (User?.GetHashCode(StringComparison.Ordinal) ?? 0);
            hashCode = hashCode * -1521134295 + (JobKeywordArguments?.GetHashCode() ?? 0);
            hashCode = hashCode * -1521134295 + new DeepObjectComparer().GetHashCode(Tgt);
            hashCode = hashCode * -1521134295 + new DeepObjectComparer().GetHashCode(Fun);
            hashCode = hashCode * -1521134295 + new DeepObjectComparer().GetHashCode(Arg);
            return hashCode;
        }
    }
}
