/*
 * Outcome of an unregister request: a job id, plus the systems grouped by result as removed, not
 * found, not authorized or workspace disabled.
 */
using System.Collections.Generic;
using NationalInstruments.SystemLink.Auth;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class UnregisterMinionsResult
    {
        public string JobId { get; set; }

        public List<string> RemovedSystems { get; set; }

        public List<string> NotFoundSystems { get; set; }

        public List<string> NotAuthorizedSystems { get; set; }

        /// <summary>
        /// Unlike the other lists, this holds full resource ids rather than plain strings.
        /// </summary>
        public List<ResourceId> WorkspaceDisabledSystems { get; set; }
    }
}
