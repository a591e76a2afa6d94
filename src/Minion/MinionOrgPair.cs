/*
 * Pairs a minion id with an org id and gives the pair value equality: two pairs are equal, and
 * hash alike, only when both ids match ordinally. The setters are public, so changing an id while
 * the pair is a set or dictionary key makes it unfindable.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionOrgPair : IEquatable<MinionOrgPair>
    {
        public MinionOrgPair()
        {
        }

        public MinionOrgPair(string minionId, string orgId)
        {
            MinionId = minionId;
            OrgId = orgId;
        }

        public string MinionId { get; set; }
        public string OrgId { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as MinionOrgPair);
        }

        public bool Equals(MinionOrgPair other)
        {
            return other != null
                   && MinionId == other.MinionId
                   && OrgId == other.OrgId;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(MinionId, OrgId);
        }
    }
}
