using System.Collections.Generic;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Groups
{
    public interface IGroupsDataStore
    {
        Task<bool> InsertGroup(GroupEntry groupEntry);

        Task<GroupEntry> GetGroup(string orgId, string groupId);

        Task<IEnumerable<GroupEntry>> GetAllGroups(string orgId);

        /// <summary>
        /// Returns the requested ids that did not exist, so nothing was removed for them.
        /// </summary>
        Task<IEnumerable<string>> RemoveGroups(string orgId, IEnumerable<string> groupIds);
    }
}
