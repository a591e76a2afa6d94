/*
 * Result of a minion key action, split into the ids whose activation or acceptance succeeded and
 * the ids that failed.
 */
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class MinionKeyActionResponseModel
    {
        public IEnumerable<string> ActivateAcceptSucceededIds { get; set; }
        public IEnumerable<string> FailedIds { get; set; }
    }
}
