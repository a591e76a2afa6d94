using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.SystemsManagementService.Infrastructure.License
{
    /// <summary>
    /// Wraps the license status of requested components.
    /// </summary>
    public class GetComponentStatusesResponse
    {
        /// <summary>
        /// The requested component statuses.
        /// </summary>
        public IEnumerable<ComponentStatus> Result { get; }

        /// <summary>
        /// Initializes an instance of <see cref="GetComponentStatusesResponse"/>.
        /// </summary>
        /// <param name="result">The requested component statuses.</param>
        public GetComponentStatusesResponse(IEnumerable<ComponentStatus> result)
        {
            // The statuses are copied into a list when the response is built; a null argument
            // leaves Result null.
            Result = result?.ToList();
        }
    }
}
