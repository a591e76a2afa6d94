// Stand-in for the outside user-services client (NationalInstruments.SystemLink.Auth), a sign-in
// service that is not rebuilt here: a plain in-process stand-in built from one org and its
// workspaces, handing out a fresh session secret on each request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.SystemLink.Auth
{
    public interface IUserServicesClient
    {
        Task<OrgResponse> GetSystemLinkOrgAsync(string apiKey);

        Task<ListWorkspacesResponse> ListWorkspacesAsync(string apiKey);

        Task<SessionKeyResponse> CreateSessionKeyAsync(string apiKey, CreateSessionKeyRequest request);
    }

    public class WorkspaceResponse
    {
        public WorkspaceResponse(string id, string name, bool isDefault)
        {
            Id = id;
            Name = name;
            Default = isDefault;
        }

        public string Id { get; }

        public string Name { get; }

        public bool Default { get; }
    }

    public class OrgResponse
    {
        public OrgResponse(string id, IEnumerable<WorkspaceResponse> workspaces)
        {
            Id = id;
            Workspaces = workspaces.ToList();
        }

        public string Id { get; }

        public IReadOnlyList<WorkspaceResponse> Workspaces { get; }
    }

    public class ListWorkspacesResponse
    {
        public ListWorkspacesResponse(IEnumerable<WorkspaceResponse> workspaces)
        {
            Workspaces = workspaces.ToList();
        }

        public IReadOnlyList<WorkspaceResponse> Workspaces { get; }
    }

    public class SessionKeyResponse
    {
        public SessionKeyResponse(string secret, string orgId, IReadOnlyList<AuthPolicy> policies)
        {
            Secret = secret;
            OrgId = orgId;
            Policies = policies;
        }

        public string Secret { get; }

        public string OrgId { get; }

        public IReadOnlyList<AuthPolicy> Policies { get; }
    }

    public class CreateSessionKeyRequest
    {
        private CreateSessionKeyRequest(string orgId, bool caching, IReadOnlyList<AuthPolicy> policies)
        {
            OrgId = orgId;
            Caching = caching;
            Policies = policies;
        }

        public string OrgId { get; }

        public bool Caching { get; }

        public IReadOnlyList<AuthPolicy> Policies { get; }

        public class Builder
        {
            private string _orgId;
            private bool _caching;
            private IReadOnlyList<AuthPolicy> _policies = new List<AuthPolicy>();

            public Builder WithOrgId(string orgId)
            {
                _orgId = orgId;
                return this;
            }

            public Builder WithCaching(bool caching)
            {
                _caching = caching;
                return this;
            }

            public Builder WithPolicies(IEnumerable<AuthPolicy> policies)
            {
                _policies = policies.ToList();
                return this;
            }

            public CreateSessionKeyRequest Build() => new CreateSessionKeyRequest(_orgId, _caching, _policies);
        }
    }

    public class InProcessUserServicesClient : IUserServicesClient
    {
        private readonly OrgResponse _org;

        public InProcessUserServicesClient(string orgId, IEnumerable<WorkspaceResponse> workspaces)
        {
            _org = new OrgResponse(orgId, workspaces);
        }

        public Task<OrgResponse> GetSystemLinkOrgAsync(string apiKey) => Task.FromResult(_org);

        public Task<ListWorkspacesResponse> ListWorkspacesAsync(string apiKey) => Task.FromResult(new ListWorkspacesResponse(_org.Workspaces));

        /// <summary>
        /// A session for the requested org, or this client's org when none is named.
        /// </summary>
        public Task<SessionKeyResponse> CreateSessionKeyAsync(string apiKey, CreateSessionKeyRequest request)
        {
            return Task.FromResult(new SessionKeyResponse(Guid.NewGuid().ToString("N"), request.OrgId ?? _org.Id, request.Policies));
        }
    }
}
