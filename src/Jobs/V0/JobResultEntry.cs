/*
 * Holds the result values of a minion job run and compares and hashes them by content over Return,
 * Retcode and Success.
 */
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using System;
using System.Collections.Generic;
using System.Text;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0
{
    /// <summary>
    /// Represents the serialized result from a minion job run.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class JobResultEntry :
        IEquatable<JobResultEntry>
    {
        public JobResultEntry()
        {
        }

        /// <summary>
        /// The copy shares the same Return, Retcode and Success objects and the same StatusCode
        /// list with the source.
        /// </summary>
        public JobResultEntry(JobResultEntry result)
        {
            Return = result.Return;
            Retcode = result.Retcode;
            Success = result.Success;
            StatusCode = result.StatusCode;
        }

        public object Return { get; set; }

        /// <summary>
        /// The result registrar unmaps this list, so it is neither written to nor read from the
        /// database.
        /// </summary>
        public List<int> StatusCode { get; set; }

        public object Retcode { get; set; }

        public object Success { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as JobResultEntry);
        }

        public bool Equals(JobResultEntry other)
        {
            // Return, Retcode and Success are compared by content, as they are hashed, and may be
            // null. StatusCode is left out, matching its exclusion from storage.
            var comparer = new DeepObjectComparer();
            return other != null &&
                    comparer.Equals(Return, other.Return) &&
                    comparer.Equals(Retcode, other.Retcode) &&
                    comparer.Equals(Success, other.Success);
        }

        /// <summary>
        /// Uses the same three members as Equals, leaving out StatusCode as Equals does.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 162723743;
            hashCode = hashCode * -1521134295 + new DeepObjectComparer().GetHashCode(Return);
            hashCode = hashCode * -1521134295 + new DeepObjectComparer().GetHashCode(Retcode);
            hashCode = hashCode * -1521134295 + new DeepObjectComparer().GetHashCode(Success);
            return hashCode;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // With a single object argument, string.Join wraps it in a one-element array, so this
            // prints the value's own ToString and a null gives an empty string; for example,
            // Retcode 0 yields " retcode:0".
            sb.Append(" retcode:").Append(string.Join(", ", Retcode));
            sb.Append(" success:").Append(string.Join(", ", Success));
            return sb.ToString();
        }
    }
}
