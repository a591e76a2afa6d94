/*
 * Read-only holder of four minion key maps, one per key state, each set once through the
 * constructor.
 */
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class SaltKeysResultDetailed
    {

        /// <summary>
        /// Any map may be null: SaltClient passes null for a state that is missing from the wheel
        /// result or not shaped as a dictionary.
        /// </summary>
        public SaltKeysResultDetailed(Dictionary<string, string> minionsAccepted, Dictionary<string, string> minionsDenied, Dictionary<string, string> minionsPending, Dictionary<string, string> minionsRejected)
        {
            MinionsAccepted = minionsAccepted;
            MinionsDenied = minionsDenied;
            MinionsPending = minionsPending;
            MinionsRejected = minionsRejected;
        }

        public Dictionary<string, string> MinionsAccepted { get; }
        public Dictionary<string, string> MinionsDenied { get; }
        public Dictionary<string, string> MinionsPending { get; }
        public Dictionary<string, string> MinionsRejected { get; }
    }
}
