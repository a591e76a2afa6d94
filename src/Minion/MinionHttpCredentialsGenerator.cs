/*
 * Issues per-minion HTTP credentials, writes them to the minion through the Salt client, and holds
 * the web server URI and certificate those credentials carry. GenerateHttpCredentials gets a
 * session key for the org and resolves a workspace. It then creates a policy from the single
 * Service template, replaces the permanent API key named after the minion, and writes URI, key,
 * certificate and workspace as a JSON salt file. The URI and certificate are shared mutable state:
 * non-null pillar overrides from settings win over values passed in, and only
 * UpdateWebServerProperties raises WebServerPropertiesChanged. DeletePermanentApiKeys removes the
 * keys of minions being removed.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemsManagementService.Infrastructure.Salt;
using NationalInstruments.SystemsManagementService.Infrastructure.Errors;
using System.Net.Http;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionHttpCredentialsGenerator : IMinionHttpCredentialsGenerator, IWebServerPropertiesRepository
    {
        private readonly ISaltClient _saltClient;
        private readonly IUserServicesClient _userServicesClient;
        private readonly ISystemsUserServicesClient _systemsUserServicesClient;
        private readonly IMinionsDataStore _minionsDataStore;
        private readonly ISettingsProvider _settingsProvider;

        /// <summary>
        /// Permissions requested for the session key: read on policy templates, policy creation and
        /// every key action, each with wildcard arguments.
        /// </summary>
        private static readonly AuthPolicy[] _policies =
        {
            new AuthPolicy(new[]
            {
                new AuthStatement(new []{"policy-template:Read"}, new []{"*"}, "*"),
                new AuthStatement(new []{"policy:Create"}, new []{"*"}, "*"),
                new AuthStatement(new []{"key:*"}, new []{"*"}, "*"),
            })
        };

        /// <summary>
        /// Values written into every credentials file. The constructor seeds them from the pillar
        /// overrides, so each stays null until SetInitialWebServerProperties runs when no override
        /// is configured.
        /// </summary>
        private Uri _webServerUri;
        private string _certificate;

        public MinionHttpCredentialsGenerator(
            ISaltClient saltClient,
            IUserServicesClient userServicesClient,
            ISystemsUserServicesClient systemsUserServicesClient,
            IMinionsDataStore minionsDataStore,
            ISettingsProvider settingsProvider)
        {
            _saltClient = saltClient ?? throw new ArgumentNullException(nameof(saltClient));
            _userServicesClient = userServicesClient ?? throw new ArgumentNullException(nameof(userServicesClient));
            _systemsUserServicesClient = systemsUserServicesClient ?? throw new ArgumentNullException(nameof(systemsUserServicesClient));
            _minionsDataStore = minionsDataStore ?? throw new ArgumentNullException(nameof(minionsDataStore));
            _settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));

            _webServerUri = _settingsProvider.PillarOverriddenUri;
            _certificate = _settingsProvider.PillarOverriddenCertificate;
        }

        public event EventHandler WebServerPropertiesChanged;

        public Uri WebServerUri => _webServerUri;

        public string WebServerCertificate => _certificate;

        /// <summary>
        /// True when settings carry a pillar URI override; this flag is also serialized into the
        /// credentials file.
        /// </summary>
        public bool UriIsOverridden => _settingsProvider.PillarOverriddenUri != null;

        private void OnWebServerPropertiesChanged()
        {
            WebServerPropertiesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets both values without raising WebServerPropertiesChanged, and each non-null override
        /// from settings replaces its argument. For example, with only the URI overridden, the
        /// override URI is kept but the passed certificate is taken.
        /// </summary>
        public void SetInitialWebServerProperties(Uri webServerUri, string certificate)
        {
            _webServerUri = _settingsProvider.PillarOverriddenUri ?? webServerUri;
            _certificate = _settingsProvider.PillarOverriddenCertificate ?? certificate;
        }

        /// <summary>
        /// Each value is applied only when no override exists for it and it differs from the
        /// current one. The event fires once even if both values change, and not at all when
        /// neither changes.
        /// </summary>
        public void UpdateWebServerProperties(Uri webServerUri, string certificate)
        {
            var arePropertiesUpdated = false;

            if (_settingsProvider.PillarOverriddenUri == null && _webServerUri != webServerUri)
            {
                _webServerUri = webServerUri;
                arePropertiesUpdated = true;
            }

            if (_settingsProvider.PillarOverriddenCertificate == null && _certificate != certificate)
            {
                _certificate = certificate;
                arePropertiesUpdated = true;
            }

            if (arePropertiesUpdated)
            {
                OnWebServerPropertiesChanged();
            }
        }

        /// <summary>
        /// Returns the Salt wheel result's success flag. The name derived from the minion id serves
        /// both as the API key name and as the salt file name passed to WriteHttpCredentials.
        /// </summary>
        public async Task<bool> GenerateHttpCredentials(string orgId, string minionId, string workspace)
        {
            var apiKeyName = GetHttpCredentialsFileName(minionId);

            try
            {
                var fileContent = await GetHttpCredentialsFileContent(orgId, workspace, apiKeyName);
                var wheelResult = await _saltClient.WriteHttpCredentials(orgId, fileContent, apiKeyName);
                return wheelResult.Success;
            }
            catch (HttpRequestException)
            {
                // Certificate configuration failure is known to happen occasionally.
                // We include this catch block to prevent such failure from bubbling up uncaught and causing the
                // device to appear offline.
                // Because what caused the failure won't necessarily be fixed with a retry (as opposed to connection
                // failures for example), we opt not to add a retry mechanism here for the time being.
                return false;
            }
        }

        private async Task<string> GetHttpCredentialsFileContent(string orgId, string workspace, string apiKeyName)
        {
            // The session key comes first because the workspace lookup, policy and API key calls
            // all authenticate with it.
            var sessionKey = await GetSessionKey(orgId);

            // A null, empty or whitespace-only workspace falls back to the org's default
            // workspace.
            if (workspace is null || string.IsNullOrWhiteSpace(workspace))
            {
                workspace = await GetDefaultWorkspace(sessionKey);
            }

            var apiKey = await GenerateApiKey(sessionKey, orgId, workspace, apiKeyName);

            // Only ApiKey has a fixed JSON name (api_key); the other names follow JsonUtilities'
            // serializer settings.
            var httpCredentials = new HttpCredentials
            {
                Http = new Credentials
                {
                    Uri = _webServerUri,
                    ApiKey = apiKey,
                    Certificate = _certificate,
                    Workspace = workspace,
                    UriIsOverridden = UriIsOverridden
                }
            };

            // A leading #!json line tells Salt to render the file as JSON; CRLF separates it from
            // the serialized body.
            return "#!json\r\n" + JsonUtilities.Serialize(httpCredentials);
        }

        private async Task<string> GetDefaultWorkspace(string sessionKey)
        {
            var allWorkspaces = await _userServicesClient.ListWorkspacesAsync(sessionKey);
            // SingleOrDefault throws if more than one workspace is flagged as default; if none is
            // flagged, the exception below is thrown instead.
            var defaultWorkspace = allWorkspaces.Workspaces.SingleOrDefault(w => w.Default);
            if (defaultWorkspace is null)
            {
                throw new SkylineRuntimeException("Unable to generate HTTP credentials. Workspace is not specified and unable to get default workspace.");
            }

            return defaultWorkspace.Id;
        }

        private async Task<string> GetSessionKey(string orgId)
        {
            var sessionKeyRequest = new CreateSessionKeyRequest.Builder()
                .WithOrgId(orgId)
                .WithCaching(true)
                .WithPolicies(_policies)
                .Build();

            // Authenticates with the whitelisted API key from settings and returns the secret of
            // the new, caching-enabled session key.
            var response = await _userServicesClient.CreateSessionKeyAsync(_settingsProvider.WhitelistedApiKey, sessionKeyRequest);
            return response.Secret;
        }

        private async Task<string> GenerateApiKey(string sessionKey, string orgId, string workspace, string apiKeyName)
        {
            // Order matters: the API key is created with the new policy's id, so the policy must
            // exist first.
            var policyId = await CreatePolicy(workspace, apiKeyName, sessionKey);

            return await RegenerateApiKey(sessionKey, apiKeyName, policyId, workspace);
        }

        private async Task<string> CreatePolicy(string workspace, string fileName, string sessionKey)
        {
            // Requests Service-type templates; a null result, or any count other than exactly one,
            // aborts before any policy is created.
            var policyTemplatesIds = await _systemsUserServicesClient.GetPolicyTemplateIdsAsync(sessionKey,
                null,
                PolicyTemplateType.Service,
                null,
                true);

            if (policyTemplatesIds is null || policyTemplatesIds.Count() != 1)
            {
                throw new SkylineRuntimeException($"Unable to get the {PolicyTemplateType.Service} policy template from the Security service.");
            }

            var createPolicyRequest = GetCreatePolicyRequest(workspace, fileName, policyTemplatesIds);

            return await _systemsUserServicesClient.CreatePolicyAsync(sessionKey, createPolicyRequest);
        }

        private static CreateRolePolicyFromTemplateRequest GetCreatePolicyRequest(string workspace,
            string fileName,
            IEnumerable<string> policyTemplateIds)
        {
            var templateId = policyTemplateIds.Single();
            // Concatenates the key name and workspace with no separator; for example, http_m1.sls
            // with workspace ws7 gives http_m1.slsws7.
            var policyName = $"{fileName}{workspace}";
            return new CreateRolePolicyFromTemplateRequest(policyName, templateId, workspace);
        }

        private async Task<string> RegenerateApiKey(string sessionKey, string apiKeyName, string policyId, string workspace)
        {
            // Any existing key with this name is deleted before the new one is created, so every
            // call issues a fresh secret under the same name.
            await DeletePermanentApiKey(sessionKey, apiKeyName);
            var createPermanentApiKeyRequest = new CreatePermanentApiKeyRequest(apiKeyName, new[] { policyId }, workspace, null);
            var permanentApiKey = await _systemsUserServicesClient.CreatePermanentApiKeyAsync(sessionKey, createPermanentApiKeyRequest);

            return permanentApiKey.Secret;
        }

        private async Task DeletePermanentApiKey(string sessionKey, string apiKeyName)
        {
            // Looks the key up by name; when none exists, nothing is deleted, so minions that
            // never had a key are skipped.
            var apiKey = await _systemsUserServicesClient.GetPermanentApiKeyAsync(sessionKey, apiKeyName);
            if (apiKey != null)
            {
                await _systemsUserServicesClient.DeletePermanentApiKeyAsync(sessionKey, apiKey.Id);
            }
        }

        /// <summary>
        /// For example, minion id m1 gives http_m1.sls.
        /// </summary>
        private string GetHttpCredentialsFileName(string minionId) => $"http_{minionId}.sls";

        /// <summary>
        /// One session key serves all deletions. An exception for any minion stops the loop and
        /// leaves the keys of later minions in place.
        /// </summary>
        public async Task DeletePermanentApiKeys(string orgId, IEnumerable<string> minionIdsToBeRemoved)
        {
            var sessionKey = await GetSessionKey(orgId);
            foreach (var minionId in minionIdsToBeRemoved)
            {
                var apiKeyName = GetHttpCredentialsFileName(minionId);
                await DeletePermanentApiKey(sessionKey, apiKeyName);
            }
        }

        /// <summary>
        /// Wrapper that gives the serialized JSON a single top-level member holding the
        /// credentials.
        /// </summary>
        private class HttpCredentials
        {
            public Credentials Http { get; set; }
        }

        private class Credentials
        {
            public Uri Uri { get; set; }

            [JsonPropertyName("api_key")]
            public string ApiKey { get; set; }

            public string Certificate { get; set; }
            public string Workspace { get; set; }
            public bool UriIsOverridden { get; set; }
        }
    }
}
