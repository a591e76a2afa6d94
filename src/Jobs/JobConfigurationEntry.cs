using System;
using System.Collections.Generic;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// Configuration entry containing lists of function call information (function names, arguments, and execution targets). The function lists should all
    /// be the same size, and entry at index n references information about the same function call. The list of
    /// targets is used to include a target in only certain function calls.
    /// </summary>
    public class JobConfigurationEntry : IEquatable<JobConfigurationEntry>
    {
        /// <summary>
        /// User to run functions as
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// List of targets
        /// </summary>
        public List<string> Tgt { get; set; }

        /// <summary>
        /// List of function names
        /// </summary>
        public List<string> Fun { get; set; }

        /// <summary>
        /// List of lists of arguments
        /// </summary>
        public List<List<object>> Arg { get; set; }

        /// <summary>
        /// Parameterless constructor for deserializers. All lists start out null.
        /// </summary>
        public JobConfigurationEntry() { }

        /// <summary>
        /// Shallow copy constructor
        /// </summary>
        public JobConfigurationEntry(JobConfigurationEntry configuration)
        {
            // The lists are shared with the source, not copied, so changes to Fun, Tgt or Arg show
            // in both entries.
            User = configuration.User;
            Tgt = configuration.Tgt;
            Fun = configuration.Fun;
            Arg = configuration.Arg;
        }

        public override bool Equals(object obj) => Equals(obj as JobConfigurationEntry);

        public bool Equals(JobConfigurationEntry other)
        {
            // Equality compares lists element by element, and Arg is compared deeply. Tgt, Fun and
            // Arg must be non-null on this side or a NullReferenceException is thrown.
            return other != null &&
                   User == other.User &&
                   Tgt.EnumerableEqual(other.Tgt) &&
                   Fun.EnumerableEqual(other.Fun) &&
                   Arg.EnumerableEqual(other.Arg, new DeepObjectComparer());
        }

        public override int GetHashCode()
        {
            int hashCode = -291644342;
            // A null User hashes as 0 and a null list as the seed, so an entry without a user can
            // be hashed.
            hashCode = hashCode * -1521134295 + (User?.GetHashCode(StringComparison.InvariantCulture) ?? 0);
            hashCode = hashCode * -1521134295 + Tgt.GetEnumerableHashCode();
            hashCode = hashCode * -1521134295 + Fun.GetEnumerableHashCode();
            hashCode = hashCode * -1521134295 + new DeepObjectComparer().GetHashCode(Arg);
            return hashCode;
        }
    }
}
