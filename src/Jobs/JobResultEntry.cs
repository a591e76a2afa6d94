using System;
using System.Collections.Generic;
using System.Text;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// Represents the results of a job run against a single Minion. This data model is specific to the
    /// Minion Agent usage, and only expects a single action for a single Minion.
    /// </summary>
    public class JobResultEntry : IEquatable<JobResultEntry>
    {
        public JobResultEntry()
        {
        }

        /// <summary>
        /// Copies list references only, so both entries share the same Return, Retcode and Success
        /// lists afterwards.
        /// </summary>
        public JobResultEntry(JobResultEntry result)
        {
            Return = result.Return;
            Retcode = result.Retcode;
            Success = result.Success;
        }

        /// <summary>
        /// A list of objects that were returned by the salt function defined in the job metadata.
        /// For instance, for "pkg.installed" types of functions this will be a list of constraints that were satisfied
        /// for that minion. May return <code>null</code> in the case where a failure was generated
        /// (in which case we check "retcode" to figure out how bad of a failure). May also return an exception.
        ///
        /// Conceptually corresponds to
        /// https://docs.saltproject.io/en/latest/ref/states/all/salt.states.pkgrepo.html#salt.states.pkgrepo.managed
        /// </summary>
        public IList<object> Return { get; set; }

        /// <summary>
        /// An enumeration of an integer value that defines the success or failure of the jobs ran on the minion.
        /// A return code of 0 means that the job was successful, and a return code of greater than 0 represents
        /// a failure. Known return code options and their failure cases:
        ///     nisysmgmt.set_superuser_password: retcode==2 means the current password is not accepted
        ///                                       retcode==3 means that the password cannot be set again because its hasn't expired
        /// </summary>
        public IList<int> Retcode { get; set; }

        /// <summary>
        /// The 'success' value that should be enumerated in all executed salt states in the job.
        /// Ex: success for pkg.installed
        /// </summary>
        public IList<bool> Success { get; set; }

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as JobResultEntry);

        /// <inheritdoc/>
        public bool Equals(JobResultEntry other)
        {
            // Return holds nested dictionaries and lists, so it is compared by content through the
            // deep comparer rather than by reference. If Return is null while other is not,
            // EnumerableEqual decides the outcome.
            var deepObjComparer = new DeepObjectComparer();
            return other != null &&
                   Return.EnumerableEqual(other.Return, deepObjComparer) &&
                   Retcode.EnumerableEqual(other.Retcode) &&
                   Success.EnumerableEqual(other.Success);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Seeded multiply-and-add combination of the three list hashes; Return uses the same
            // deep comparer as Equals so that equal entries hash alike. Arithmetic overflow wraps
            // silently in the default unchecked context.
            int hashCode = 162723743;
            hashCode = hashCode * -1521134295 + new DeepObjectComparer().GetHashCode(Return);
            hashCode = hashCode * -1521134295 + Retcode.GetEnumerableHashCode();
            hashCode = hashCode * -1521134295 + Success.GetEnumerableHashCode();
            return hashCode;
        }

        /// <summary>
        /// Return is left out because it may be large or hold nested objects; only the codes and
        /// flags are printed, for example " retcode:0, 2 success:True, False".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(" retcode:").Append(string.Join(", ", Retcode));
            sb.Append(" success:").Append(string.Join(", ", Success));
            return sb.ToString();
        }
    }
}
