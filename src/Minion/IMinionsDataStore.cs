using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// IMinionsDataStore contains methods to interact with minion state data.
    /// </summary>
    public interface IMinionsDataStore
    {
        /// <summary>
        /// This event occurs whenever a minion becomes updated with either externally influenced
        /// metadata (activation, organization, workspace, and user-added keywords) or internally
        /// influenced metadata (groups, connection status, grains, packages, feeds, and sysapi)
        /// </summary>
        event AsyncEventHandler<MinionUpdatedEventArgs> MinionUpdated;

        /// <summary>
        /// Query the minions data store for the minions according to a given OData query. This query has similarities to LINQ expressions.
        /// <para>
        /// An example of using it would be The "from" clause lets you select what to select from. This is typically "minion" Next, there's the
        /// optional where clause followed by an optional select clause. An example query would look like this: minion | where ... | select ...
        /// where minion is the object name, the first pipe that starts the a where clause is where you want to limit the answer before it is returned.
        /// </para>
        /// <para>
        /// A fuller example query:
        /// minion | where minion.model contains \"sys\" and (minion.cpu.processors>0 or minion.os_version>\"15\")
        /// </para>
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="policies">The list of policies for filtering the results of this query, so that the current user running the query
        /// does not see minions they don't have permissions to see</param>
        /// <param name="query">The OData query like object to be used</param>
        /// <returns>A task containing the result of the query as a list</returns>
        Task<IEnumerable<dynamic>> QueryMinions(string orgId, IEnumerable<AuthPolicy> policies, Model.Query query);

        /// <summary>
        /// Queries for minion data based on the ids of a list of minions provided.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionIds">A collection of ids of the minions to query</param>
        Task<IEnumerable<MinionEntry>> QueryMinions(string orgId, IEnumerable<string> minionIds);

        /// <summary>
        /// Adds the set of minions provided in an approved state to the data store.
        /// <para>
        /// This will Add all the minions to the database, and mark them as in an approved state so data can be sent to them.
        /// </para>
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionWorkspaces">A list of minion information to add with ids and workspaces</param>
        Task AddMinionsInApprovedState(string orgId, IEnumerable<MinionWorkspacePair> minionWorkspaces);

        /// <summary>
        /// Updates the minion activation and licensing information for a list of minions
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionIds">The Id of the minion to update with the activation</param>
        /// <param name="activated">If the minions have been activated</param>
        /// <param name="licenseName">The name of the license associated with minion activation</param>
        /// <param name="licenseVersion">The version of the license associated with minion activation</param>
        Task UpdateMinionActivation(string orgId, IEnumerable<string> minionIds, bool activated,
            string licenseName, string licenseVersion);

        /// <summary>
        /// Returns all of the activated minions given a list of their ids
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionIds">The Ids of the minions to query for activation</param>
        /// <returns>A list of minion activation pairs</returns>
        Task<IEnumerable<MinionActivationPair>> GetActivatedMinionsFromList(string orgId, IEnumerable<string> minionIds);
         
        /// <summary>
        /// Gets the pillar config of the specified minion.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The string Id of the minion</param>
        Task<PillarConfigurationEntry> GetPillarConfiguration(string orgId, string minionId);

        /// <summary>
        /// Saves the pillar config of the specified minion.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The string Id of the minion</param>
        /// <param name="pillarConfiguration">The pillar config to save</param>
        Task SavePillarConfiguration(string orgId, string minionId, PillarConfigurationEntry pillarConfiguration);

        /// <summary>
        /// Queries the database and finds all of the minions belonging to a given organization id
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <returns>String Ids of all of the minions assigned to an org</returns>
        Task<IEnumerable<string>> GetAllMinionsIds(string orgId);

        /// <summary>
        /// Adds a minion to the database. This will throw an exception if a minion is attempted to be added with the same
        /// id as another minion already in the database.
        /// </summary>
        /// <param name="minionInformation">The workspace to update and minion to update</param>
        /// <returns>If this was the first time the minion was registered with the service</returns>
        Task<bool> AddMinion(MinionEntry minionInformation);

        /// <summary>
        /// Returns a list of all of the workspaces a list of minions have been assigned to
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionIds">Ids of the minions to retrieve workspaces for</param>
        /// <returns>Pairs of minion ID and the workspace of the minion</returns>
        Task<IEnumerable<MinionWorkspacePair>> GetWorkspaceForMinions(string orgId, IEnumerable<string> minionIds);

        /// <summary>
        /// Returns the resource ids of the given minions.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionIds">Ids of the minions to retrieve resource ids for</param>
        /// <returns>The resource ids of the minions</returns>
        Task<IEnumerable<ResourceId>> GetMinionsResourceIds(string orgId, IEnumerable<string> minionIds);


        /// <summary>
        /// Returns the number of connected minions that would be returned in a query using a given orgId and policy
        /// <para>
        /// This is different from the RtSystemManagement.GetConnectedMinionsCount because this gets the number of
        /// connected minions that are returned in a query for all minions using a given orgId and policy.
        /// For this service we also need to verify the id portion of the policy
        /// </para>
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="policies">The policies to consider when getting the count. Policies
        /// filter out minions like they would in a normal query for minions.</param>
        Task<long> GetConnectedMinionsCount(string orgId, IEnumerable<AuthPolicy> policies);

        /// <summary>
        /// Returns the number of disconnected minions that would be returned in a query using a given orgId and policy
        /// <para>
        /// This is different from the RtSystemManagement.GetDisconnectedMinionsCount because this gets the number of
        /// disconnected minions that are returned in a query for all minions using a given orgId and policy.
        /// For this service we also need to verify the id portion of the policy
        /// </para>
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="policies">The policies to consider when getting the count. Policies
        /// filter out minions like they would in a normal query for minions.</param>
        Task<long> GetDisconnectedMinionsCount(string orgId, IEnumerable<AuthPolicy> policies);

        /// <summary>
        /// Returns the number of minions that definitely have a certain id for a given org and policy.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="policies">The policies to consider when getting the count. Policies
        /// filter out minions like they would in a normal query for minions.</param>
        /// <param name="minionIds">The ids of the minions to count</param>
        Task<long> GetMinionsCountWithId(string orgId, IEnumerable<AuthPolicy> policies, IEnumerable<string> minionIds);

        /// <summary>
        /// Returns a single minion from its minion id and org id
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The Id of the minion to target</param>
        /// <returns>Information about the minion (header)</returns>
        Task<MinionEntry> GetMinion(string orgId, string minionId);

        /// <summary>
        /// Updates minion grains, feeds, sysapi, and packages all at once.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The Id of the minion to target</param>
        /// <param name="grains">The grains to update. If this is null then it will not be updated</param>
        /// <param name="packages">The list of packages to update. If this is null it will not be updated</param>
        /// <param name="feeds">The list of feeds to update. If this is null then it will not be updated</param>
        /// <param name="sysapi">The list of sysapi information to update. If this is null then it will not be updated.</param>
        /// <param name="state">The state to update minion. If this is null then it will not be updated.</param>
        Task<long> UpdateMinionData(string orgId,
            string minionId,
            DictionaryPropertyUpdater grains,
            Dictionary<string, Dictionary<string, object>> packages,
            Dictionary<string, object> feeds,
            List<object> sysapi, 
            MinionState? state);


        /// <summary>
        /// Removes all of the minions from a group with the specified id
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="groupId">The Id of the group to remove minions from</param>
        Task RemoveAllMinionsFromGroup(string orgId, string groupId);

        /// <summary>
        /// Gets the saved minion configuration of a specified minion
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The Id of the minion to target</param>
        /// <returns>Network configuration data</returns>
        Task<object> GetMinionNetworkSettings(string orgId, string minionId);

        /// <summary>
        /// Gets the boot time for the selected minion. Returns null if it does not have a value.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The Id of the minion to target</param>
        /// <returns>The time when the minion booted</returns>
        Task<string> GetMinionBootTime(string orgId, string minionId);

        /// <summary>
        /// Gets the PID of the system_api_service for the selected minion. Returns -1 if it does not have a value.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The Id of the minion to target</param>
        /// <returns>The PID of the system_api_service</returns>
        Task<long> GetMinionProcessId(string orgId, string minionId);

        /// <summary>
        /// Gets the time for when the system image was last installed on the selected minion.
        /// Returns defaultValue if it does not have a value.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The Id of the minion to target</param>
        /// <param name="defaultValue">Default value to use if the system image install timestamp is null</param>
        /// <returns>The time when the system image was installed</returns>
        Task<string> GetSystemImageInstalledTime(string orgId, string minionId, string defaultValue);

        /// <summary>
        /// Removes the minions with the specified ids from the database
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionIds">The Ids of the minions to remove from the database</param>
        Task RemoveMinions(string orgId, IEnumerable<string> minionIds);

        /// <summary>
        /// Update the specified minion's state in the database
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The Id of the minion to target</param>
        /// <param name="state">The new state to set the minion to</param>
        /// <param name="lastUpdatedTimestamp">The state was valid as of this timestamp</param>
        /// <param name="updatePresence">If we should also update the Last Present attribute for the minion.</param>
        Task<long> UpdateMinionConnectionState(string orgId, string minionId, MinionState state,
            DateTime lastUpdatedTimestamp, bool updatePresence = false);

        /// <summary>
        /// Update the timestamps for a minions that are present in the salt API
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minions">Minions that need their present timestamps to be updated in the DB</param>
        /// <param name="stamp">The time that these minions were shown to be present</param>
        Task UpdateMinionPresentTimestamp(string orgId, IEnumerable<string> minions, DateTime stamp);

        /// <summary>
        /// Updates the minions grains to be the new specified grains
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">Th eminion to target</param>
        /// <param name="grains">The new grains to set</param>
        /// <returns>The state of the minion after the grains have been updated</returns>
        Task<long> UpdateMinionGrains(string orgId, string minionId,
            Dictionary<string, object> grains);

        /// <summary>
        /// Update the minion's status to the new status.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">Id of the minion to target</param>
        /// <param name="status">New status for the minion.</param>
        /// <returns>The state of the minion.</returns>
        Task<long> UpdateMinionStatus(string orgId, string minionId, Dictionary<string, object> status);

        /// <summary>
        /// This function is called by the metadata service to control how we store a minion's metadata in our service.
        /// Clears the minion's alias if `alias` is an empty string, ignores the parameter if it's null.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The minion id for the internal minion to update</param>
        /// <param name="keywords">List of keywords to set on the internal minion</param>
        /// <param name="properties">Dict of properties to set on the internal minion</param>
        /// <param name="alias">Alias to set on the internal minion. This can be null to leave the alias unchanged.</param>
        /// <param name="workspace">Workspace ID to associate with this minion.</param>
        /// <returns>A boolean flag indicating if the value was updated</returns>
        Task<bool> UpdateMinionsMetadata(string orgId, string minionId, IEnumerable<string> keywords,
            Dictionary<string, string> properties, string alias, string workspace);

        /// <summary>
        /// This function is called by the metadata service to update a list of minions at the same time.
        /// <para>
        /// Clears the minions alias if `alias` is an empty string, ignores the paramater if it's null
        /// </para>
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionIds">The list of minion ids to update</param>
        /// <param name="keywords">Keywords to set on minions</param>
        /// <param name="properties">Properties to set on minions</param>
        /// <param name="alias">Alias to use for each minion. This can be null to not change the alias</param>
        /// <param name="workspace">Workspace ID to associate with this minion.</param>
        /// <returns>The minions which were updated</returns>
        Task<IEnumerable<string>> UpdateMinionsMetadata(string orgId, IEnumerable<string> minionIds,
            IEnumerable<string> keywords, Dictionary<string, string> properties, string alias, string workspace);

        /// <summary>
        /// Queries all minions for a minion name containing minionFilter limited to the given orgId.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="policies">The policies that should be used to determine if a minion is visible
        /// in the current context</param>
        /// <param name="filter">Filter to use when finding minions</param>
        Task<IEnumerable<MinionEntry>> GetMinions(string orgId, IEnumerable<AuthPolicy> policies, string filter);

        /// <summary>
        /// Queries a given org and returns the minion ids of all minions that have a healthy connection in the
        /// database that are part of a given list of minion ids provided.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionIds">The minions to query</param>
        /// <param name="stamp">The time after which to be considered healthy.</param>
        Task<IEnumerable<string>> GetMinionIdsWithHealthyConnectionInList(string orgId,
            IEnumerable<string> minionIds, DateTime stamp);

        /// <summary>
        /// Queries a given org and returns the minion ids of all minions that are connected in the
        /// database that are part of a given list of minion ids provided.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionIds">The minions to query</param>
        Task<IEnumerable<string>> GetConnectedMinionsIdsInList(string orgId, IEnumerable<string> minionIds);

        /// <summary>
        /// Queries a given org and returns the minion ids of all minions that are connected in the
        /// database that are not part of a given list of minion ids provided.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionIds">The minions not to query</param>
        Task<IEnumerable<string>> GetConnectedMinionsIdsNotInList(string orgId, IEnumerable<string> minionIds);

        /// <summary>
        /// Queries the database over all organizations and returns all of the minions that are connected on the
        /// system.
        /// </summary>
        Task<IEnumerable<MinionEntry>> GetAllConnectedMinions();

        /// <summary>
        /// Updates a minion with the given id to also be in the group with the given id.
        /// <para>
        /// If the minion is already in that group, it will be updated to be in the new group and removed from the original.
        /// </para>
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The Id of the minion to put into the group</param>
        /// <param name="groupId">The Id of the group to put the minion into</param>
        /// <returns>The number of minions that were modified by this operation</returns>
        Task<long> UpdateMinionGroup(string orgId, string minionId, string groupId);

        /// <summary>
        /// Removes a minion with the given id from the group with the given id.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The Id of the minion to take out of the group</param>
        /// <param name="groupId">The Id of the group to take the minion out of</param>
        /// <returns>The number of minions that were modified by this operation, or -1 if it could not be found</returns>
        Task<long> RemoveMinionFromGroup(string orgId, string minionId, string groupId);

        /// <summary>
        /// Gets all the Ids of the minions in the data store in a list of key value pairs
        /// where the key is the id of the minion and the value is the org of the minion.
        /// </summary>
        Task<IEnumerable<MinionOrgPair>> GetAllMinionsIdsAndOrgs();

        /// <summary>
        /// Updates the status of the minion with the given Id on the given Org to the given status.
        /// </summary>
        /// <param name="orgId">The Id of org which the resource should be shared with</param>
        /// <param name="minionId">The Id of the minion to update</param>
        /// <param name="status">The status to update to</param>
        /// <returns>A task having bool result if update was a success</returns>
        Task<bool> UpdateHttpCredentialsStatus(string orgId, string minionId, HttpCredentialsStatus status);

        /// <summary>
        /// Gets all minions that are considered unhealthy.
        /// A minion is considered unhealthy if it's provisioned or disconnected but has not updated its live data in a while.
        /// </summary>
        Task<IEnumerable<MinionOrgPair>> GetUnhealthyMinions();
    }
}
