using NationalInstruments.Skyline.DataStore.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Groups
{
    public class GroupsDataStore :
        IGroupsDataStore
    {
        private IDataProvider<GroupEntry> _provider;

        public GroupsDataStore(IDataProvider<GroupEntry> provider)
        {
            // A null provider is rejected at construction, so later calls can use _provider
            // without checking.
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        /// <summary>
        /// Inserts the given group based on orgId.
        /// </summary>
        /// <param name="groupEntry">The group to insert.</param>
        /// <returns>Task that resolves true if the group is inserted.</returns>
        /// <exception cref="DataProviderException">Throws exception if the given group tries to insert a duplicate group.</exception>
        public async Task<bool> InsertGroup(GroupEntry groupEntry)
        {
            try
            {
                // A duplicate key is reported as false instead of as an exception; other provider
                // errors still propagate.
                await _provider.Insert(groupEntry);
                return true;
            }
            catch (ProviderDuplicateKeyException<GroupEntry>)
            {
                return false;
            }         
        }

        /// <summary>
        /// Returns the groupEntry based on orgId and groupId.
        /// </summary>
        /// <param name="orgId">ID for the organization.</param>
        /// <param name="groupId">ID for the group.</param>
        /// <returns>The group Entry.</returns>
        public async Task<GroupEntry> GetGroup(string orgId, string groupId)
        {
            var groups = await _provider.Get(group => group.OrgId == orgId && group.Id == groupId);
            // Returns null when no group matches both the org and the id.
            return groups.FirstOrDefault();
        }

        /// <summary>
        /// Returns the list of groups based on orgId.
        /// </summary>
        /// <param name="orgId">ID for the organization.</param>
        /// <returns>The list of GroupEntry for a given orgId.</returns>        
        public Task<IEnumerable<GroupEntry>> GetAllGroups(string orgId)
        {
            return _provider.Get(group => group.OrgId == orgId);
        }

        /// <summary>
        /// Remove existing groups from the given query and returns list of nonExisting groups.
        /// </summary>
        /// <param name="orgId">ID for the organization.</param>
        /// <param name="groupIds">The list of group ids to remove.</param>
        /// <returns>Task that resolves the ids of the groups that did not exist.</returns>
        public async Task<IEnumerable<string>> RemoveGroups(string orgId, IEnumerable<string> groupIds)
        {
            // Only ids that exist within this org are deleted, so a group in another org with the
            // same id is left untouched.
            var existingGroups = await _provider.Get(group => group.OrgId == orgId && groupIds.Contains(group.Id));
            var existingGroupIds = existingGroups.Select(group => group.Id);
            await _provider.Delete(group => group.OrgId == orgId && existingGroupIds.Contains(group.Id));
            // Ids that were not found are returned, evaluated lazily from groupIds. For example, a
            // request for {a,b} with only a present returns {b}.
            return groupIds.Except(existingGroupIds);
        }
    }
}
