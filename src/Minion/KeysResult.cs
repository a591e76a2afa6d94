/*
 * Carries a key listing result: four string-to-string maps for approved, denied, pending and
 * rejected minions, plus an integer status code.
 */
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class KeysResult
    {
        public Dictionary<string, string> MinionsApproved { get; set; }
        public Dictionary<string, string> MinionsDenied { get; set; }
        public Dictionary<string, string> MinionsPending { get; set; }
        public Dictionary<string, string> MinionsRejected { get; set; }
        public int StatusCode { get; set; }
    }
}
