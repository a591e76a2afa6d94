using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// Holds information about the minion that a job was or may be published
    /// </summary>
    public class JobMinion : IEquatable<JobMinion>
    {
        /// <summary>
        /// Default constructor for serialization purposes
        /// </summary>
        public JobMinion()
        {
        }

        /// <summary>
        /// Constructor for the JobMinion class
        /// </summary>
        /// <param name="orgId">The organization for the minion.</param>
        /// <param name="minionId">The id for the minion.</param>
        public JobMinion(string orgId, string minionId)
        {
            // Either id may be null; equality and hashing then treat null as a value, so two
            // minions with null ids compare equal.
            OrgId = orgId;
            MinionId = minionId;
        }

        /// <summary>
        /// The id of the minion this meta is referring to
        /// </summary>
        public string MinionId { get; set; }

        /// <summary>
        /// The organization for the minion.
        /// </summary>
        public string OrgId { get; set; }

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as JobMinion);

        /// <inheritdoc/>
        public bool Equals(JobMinion other)
        {
            // Equality is by value on both ids with ordinal string comparison, so a minion id
            // under another organization is a different target. A null argument never equals.
            return other != null &&
                   MinionId == other.MinionId &&
                   OrgId == other.OrgId;
        }

        /// <inheritdoc/>
        public override int GetHashCode() => HashCode.Combine(MinionId, OrgId);
    }
}
