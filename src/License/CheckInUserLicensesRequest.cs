using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.SystemsManagementService.Infrastructure.License
{
     /// <summary>
    /// Request payload wrapping the components and users that need to checked in
    /// </summary>
    public class CheckInUserLicensesRequest
    {
        /// <summary>
        /// Components for which the server reports heartbeat
        /// </summary>
        public IEnumerable<ComponentStatusRequest> Components { get; }

        /// <summary>
        /// Users for which the server reports heartbeat
        /// </summary>
        public IEnumerable<string> Users { get; }

        /// <summary>
        /// Initializes an instance of <see cref="CheckInUserLicensesRequest"/>.
        /// </summary>
        /// <param name="components">Components that need to have their status checked.</param>
        /// <param name="users">Users requesting the components.  Normal users would have only one element in this array normally but
        /// service users will have a list of all their possible fields such as PID or machine name etc</param>
        public CheckInUserLicensesRequest(IEnumerable<ComponentStatusRequest> components, IEnumerable<string> users)
        {
            // The inputs are copied into lists, so later changes to the caller's sequences do not
            // alter the request; null stays null.
            Components = components?.ToList();
            Users = users?.ToList();
        }
    }
}
