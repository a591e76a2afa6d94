using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.SystemsManagementService.Infrastructure.License
{
    /// <summary>
    /// Wraps an array of component names for which the status should be checked
    /// </summary>
    public class GetComponentStatusesRequest
    {
        /// <summary>
        /// Components for which the request should get status
        /// </summary>
        public IEnumerable<ComponentStatusRequest> Components { get; }

        /// <summary>
        /// Initializes an instance of <see cref="GetComponentStatusesRequest"/>.
        /// </summary>
        /// <param name="components">Components that need to have their status checked.</param>
        public GetComponentStatusesRequest(IEnumerable<ComponentStatusRequest> components)
        {
            // The components are copied into a list when the request is built; a null argument
            // leaves Components null.
            Components = components?.ToList();
        }
    }
}
