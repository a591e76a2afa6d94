using NationalInstruments.SystemLink.Auth;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Auth
{
    public interface IUserServicesFacadeWrapper
    {
        /// <summary>
        /// Get organization Id associated with the Server.
        /// </summary>
        Task<string> GetSystemLinkServerOrgId();
        /// <summary>
        /// Get the global default Workspace Id used by data migration.
        /// </summary>
        Task<string> GetGlobalDefaultWorkspaceIdForMigration();
    }

    /// <summary>
    /// Results are cached in fields without locking, so concurrent first calls may each query the
    /// service.
    /// </summary>
    internal class UserServicesFacadeWrapper : IUserServicesFacadeWrapper
    {
        private readonly IUserServicesClient _userServicesClient;
       
        private readonly string _whitelistedApiKey;

        /// <summary>
        /// The org is fetched once with the whitelisted key and reused for the life of this
        /// instance.
        /// </summary>
        private OrgResponse _defaultOrg;
        private string _defaultWorkspaceId;

        internal UserServicesFacadeWrapper(IUserServicesClient userServicesClient, string whitelistedApiKey)
        {
            _userServicesClient = userServicesClient;
            _whitelistedApiKey = whitelistedApiKey;
        }

        public async Task<string> GetSystemLinkServerOrgId()
        {
            var systemLinkServerOrg = await GetDefaultOrg();
            return systemLinkServerOrg.Id;
        }

        public async Task<string> GetGlobalDefaultWorkspaceIdForMigration()
        {
            // There should only ever be one default workspace in the whole cluster. Otherwise, the server is in a bad state.
            if (_defaultWorkspaceId == null)
            {
                var orgResponse = await GetDefaultOrg();
                // Single throws when no workspace or more than one workspace is marked default, so
                // a bad server state fails here.
                _defaultWorkspaceId = orgResponse.Workspaces.Single(w => w.Default).Id;
            }
            return _defaultWorkspaceId;
        }

        private async Task<OrgResponse> GetDefaultOrg()
        {
            if (_defaultOrg == null)
            {
                _defaultOrg = await _userServicesClient.GetSystemLinkOrgAsync(_whitelistedApiKey);
            }
            return _defaultOrg;
        }
    }
}
