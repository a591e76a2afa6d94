/*
 * An immutable value that pairs a minion id with a connected flag. Two instances are equal, and
 * hash alike, only when both the id and the flag match, so it can serve as a set or dictionary
 * key.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionConnectionStatus : IEquatable<MinionConnectionStatus>
    {
        public MinionConnectionStatus(string minionId, bool isConnected)
        {
            MinionId = minionId;
            IsConnected = isConnected;
        }

        public string MinionId { get; }

        public bool IsConnected { get; }

        public override bool Equals(object obj)
        {
            return Equals(obj as MinionConnectionStatus);
        }

        /// <summary>
        /// Ids are compared ordinally, and two null ids count as equal; a null other gives false.
        /// </summary>
        public bool Equals(MinionConnectionStatus other)
        {
            return other != null
                   && MinionId == other.MinionId
                   && IsConnected == other.IsConnected;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(MinionId, IsConnected);
        }
    }
}
