/*
 * Contract for a license service, scoped by org and API key: it queries component statuses and
 * checks user licenses out and in for sets of components and users. Check-out returns a response,
 * while check-in returns only a Task. LicenseStatus names four licensing states with upper-case
 * wire names through EnumMember.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.License
{
    public interface ILicenseServiceClient
    {
        Task<GetComponentStatusesResponse> GetComponentStatuses(string orgId, string apiKey,
            IEnumerable<ComponentStatusRequest> statusRequests);

        Task<CheckoutUserLicensesResponse> CheckOutUserLicenses(string orgId, string apiKey, 
            IEnumerable<ComponentStatusRequest> components, IEnumerable<string> users);

        Task CheckInUserLicenses(string orgId, string apiKey,
            IEnumerable<ComponentStatusRequest> components, IEnumerable<string> users);
    }

    public enum LicenseStatus
    {
        [EnumMember(Value = "NOT_LICENSED")]
        NotLicensed = 0,
        [EnumMember(Value = "LICENSED")]
        Licensed = 1,
        [EnumMember(Value = "DEMO")]
        Demo = 2,
        [EnumMember(Value = "FULL_DEMO")]
        FullDemo = 3
    }
}
