using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.SystemsManagementService.Infrastructure.License
{
    /// <summary>
    /// Request payload wrapping the components and users who requesting
    /// user license.
    /// </summary>
    public class CheckoutUserLicensesRequest
    {
        /// <summary>
        /// Components for which the check-out has to be performed.
        /// </summary>
        public IEnumerable<ComponentStatusRequest> Components { get; }

        /// <summary>
        /// Users requesting the component.  Normal users would have only one element in this array normally but
        /// service users will have a list of all their possible fields such as PID or machine name etc
        /// </summary>
        public IEnumerable<string> Users { get; }

        /// <summary>
        /// Initializes an instance of <see cref="CheckoutUserLicensesRequest"/>.
        /// </summary>
        /// <param name="components">Components that need to have their status checked.</param>
        /// <param name="users">Users requesting the components.  Normal users would have only one element in this array normally but
        /// service users will have a list of all their possible fields such as PID or machine name etc</param>
        public CheckoutUserLicensesRequest(IEnumerable<ComponentStatusRequest> components, IEnumerable<string> users)
        {
            // The inputs are copied into lists, so later changes to the caller's sequences do not
            // alter the request; a null argument leaves the property null.
            Components = components?.ToList();
            Users = users?.ToList();
        }
    }
}
