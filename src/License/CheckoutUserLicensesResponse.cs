using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.SystemsManagementService.Infrastructure.License
{
    /// <summary>
    /// Describes the result of checking out user component licenses.
    /// </summary>
    public class CheckoutUserLicensesResponse
    {
        /// <summary>
        /// The checkout successes, requested users who were granted a license checkout.
        /// </summary>
        public IEnumerable<UserComponentStatus> Successes { get; }

        /// <summary>
        /// The checkout failures, requested users who were not granted a license checkout.
        /// </summary>
        public IEnumerable<UserComponentStatus> Failures { get; }

        /// <summary>
        /// Initializes an instance of <see cref="CheckoutUserLicensesResponse"/>.
        /// </summary>
        /// <param name="successes">The checkout successes, requested users who were granted a license checkout.</param>
        /// <param name="failures">The checkout failures, requested users who were not granted a license checkout.</param>
        public CheckoutUserLicensesResponse(IEnumerable<UserComponentStatus> successes, IEnumerable<UserComponentStatus> failures)
        {
            // Copying into lists fixes the contents when the response is built; a null argument
            // leaves that property null and no exception is thrown.
            Successes = successes?.ToList();
            Failures = failures?.ToList();
        }

    }
}
