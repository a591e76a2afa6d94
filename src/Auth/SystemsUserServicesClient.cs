/*
 * Calls the niauth HTTP API to list policy template ids, create a policy from a template, and
 * find, create or delete permanent API keys. Every public method follows one pattern: it builds an
 * absolute Uri from the base address and a route, sends the request through a wait-and-retry
 * policy from one static HttpResiliencePolicies, calls EnsureSuccessStatusCode, and rewraps any
 * HttpRequestException with a message naming the operation. The caller's API key goes out in a
 * header on each request. Bodies in both directions go through JsonUtilities, mapped onto small
 * private response classes.
 */
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemLink.ServiceBase;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Auth
{
    /// <summary>
    /// Every method takes the caller's API key first; it is sent with each request rather than
    /// stored in the client.
    /// </summary>
    public interface ISystemsUserServicesClient
    {
        /// <summary>
        /// Null filters, and an empty id list, are left out of the query, so passing all nulls
        /// sends the bare route.
        /// </summary>
        Task<IEnumerable<string>> GetPolicyTemplateIdsAsync(string apiKey, IEnumerable<string> ids, PolicyTemplateType? type, string name, bool? builtIn);

        Task<string> CreatePolicyAsync(string apiKey, CreateRolePolicyFromTemplateRequest request);

        /// <summary>
        /// Looks a key up by name; returns null when none matches and throws when more than one
        /// comes back.
        /// </summary>
        Task<AuthApiKey> GetPermanentApiKeyAsync(string apiKey, string name);
        Task<AuthApiKey> CreatePermanentApiKeyAsync(string apiKey, CreatePermanentApiKeyRequest request);
        Task DeletePermanentApiKeyAsync(string apiKey, string apiKeyId);
    }

    public class SystemsUserServicesClient : ISystemsUserServicesClient
    {
        /// <summary>
        /// Static, so all instances share one policy factory; each call still asks it for a policy
        /// built for its own Uri and logger.
        /// </summary>
        private static readonly HttpResiliencePolicies _httpResiliencePolicies = new HttpResiliencePolicies();

        private const string KeysRoute = "/niauth/v1/keys";
        /// <summary>
        /// Composite format string whose {0} takes the key id, so id k1 gives /niauth/v1/keys/k1.
        /// </summary>
        private const string DeleteKeyRoute = "/niauth/v1/keys/{0}";
        private const string PolicyTemplateRoute = "/niauth/v1/policy-templates";
        private const string PolicyRoute = "/niauth/v1/policies";
        private const string JsonContentType = "application/json";

        private readonly Uri _baseUri;
        /// <summary>
        /// Supplied by the caller and never disposed here, so its lifetime belongs to whoever
        /// created it.
        /// </summary>
        private readonly HttpClient _client;
        private readonly ILogger _logger;

        public SystemsUserServicesClient(Uri baseUri, HttpClient httpClient, ILogger logger)
        {
            _baseUri = baseUri;
            _client = httpClient;
            _logger = logger;
        }

        public async Task<IEnumerable<string>> GetPolicyTemplateIdsAsync(string apiKey, IEnumerable<string> ids, PolicyTemplateType? type, string name, bool? builtIn)
        {
            Uri uri = BuildPolicyTemplateQuery(type, name, builtIn, ids);
            HttpResponseMessage response;
            try
            {
                response = await _httpResiliencePolicies
                    .GetWaitAndRetryPolicy(5, uri, _logger)
                    .ExecuteAsync(async () => {
                            // The lambda runs once per attempt, so a fresh message is built each
                            // time; HttpClient will not send the same HttpRequestMessage twice.
                            HttpRequestMessage message = CreateRequest(HttpMethod.Get, uri, apiKey);
                            return await _client.SendAsync(message);
                        })
                    .ConfigureAwait(false);
                // Turns a non-success final response into an HttpRequestException, which the catch
                // rewraps with the original as inner exception.
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                throw new HttpRequestException("Error when getting policy templates", ex);
            }

            // Reading and parsing sit outside the try, so errors there propagate without the added
            // message.
            string jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            JsonGetPolicyTemplatesResponse jsonPolicyTemplatesResponse = Deserialize<JsonGetPolicyTemplatesResponse>(jsonString);

            // Select is deferred, so ids are projected when the caller enumerates, in the order
            // the server listed the templates.
            return jsonPolicyTemplatesResponse.PolicyTemplates.Select(template => template.Id);
        }

        /// <summary>
        /// Adds one name=value term per supplied filter, in the order type, name, builtIn, id,
        /// joined by &amp;. For example, type Service, builtIn true and ids a and b give
        /// /niauth/v1/policy-templates?type=service&amp;builtIn=true&amp;id=a,b; no filters give
        /// the bare route.
        /// </summary>
        private Uri BuildPolicyTemplateQuery(PolicyTemplateType? type, string name, bool? builtIn, IEnumerable<string> ids)
        {
            var queryItems = new List<string>();
            if (type != null)
            {
                // API defines type as lower-case
                queryItems.Add("type=" + type.Value.ToString().ToLowerInvariant());
            }

            if (name != null)
            {
                queryItems.Add("name=" + name);
            }
            
            if (builtIn != null)
            {
                // Written out because bool.ToString would give True or False with a capital
                // letter.
                queryItems.Add("builtIn=" + (builtIn.Value ? "true" : "false"));
            }

            // An empty id list adds no term rather than an empty id=.
            if (ids != null && ids.Any())
            {
                queryItems.Add("id=" + String.Join(",", ids));
            }

            string query = PolicyTemplateRoute;
            if (queryItems.Count > 0)
            {                
                query += "?" + string.Join("&", queryItems);
            }
            return new Uri(_baseUri, query);
        }

        /// <summary>
        /// Sets the API key header on every request. The body is serialized as UTF-8 JSON only when
        /// one is passed, so the GET and DELETE messages carry no content.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod httpMethod, Uri uri, string sessionKey, object jsonBody = null)
        {
            HttpRequestMessage httpMessage = new HttpRequestMessage()
            {
                Method = httpMethod,
                RequestUri = uri,
                Headers = { { "x-ni-api-key", sessionKey } }
            };

            if (jsonBody != null)
            {
                string serializedBody = Serialize(jsonBody);
                httpMessage.Content = new StringContent(serializedBody, Encoding.UTF8, JsonContentType);
            }            

            return httpMessage;
        }

        /// <summary>
        /// POSTs the request and returns the id of the policy in the response.
        /// </summary>
        public async Task<string> CreatePolicyAsync(string apiKey, CreateRolePolicyFromTemplateRequest request)
        {
            Uri uri = new Uri(_baseUri, PolicyRoute);
            HttpResponseMessage response;
            try
            {
                response = await _httpResiliencePolicies
                    .GetWaitAndRetryPolicy(5, uri, _logger)
                    .ExecuteAsync(async () => {
                            HttpRequestMessage message = CreateRequest(HttpMethod.Post, uri, apiKey, request);
                            return await _client.SendAsync(message);
                        })
                    .ConfigureAwait(false);

                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                throw new HttpRequestException($"Error when creating policy {request.Name} from template {request.TemplateId} in workspace {request.Workspace}", ex);
            }

            string jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            JsonPolicy jsonCreatePolicyResponse = Deserialize<JsonPolicy>(jsonString);

            return jsonCreatePolicyResponse.Id;
        }

        /// <summary>
        /// Filters the keys route by name with a GET.
        /// </summary>
        public async Task<AuthApiKey> GetPermanentApiKeyAsync(string apiKey, string name)
        {
            Uri uri = new Uri(_baseUri, $"{KeysRoute}?name={name}");
            HttpResponseMessage response;
            try
            {
                response = await _httpResiliencePolicies
                    .GetWaitAndRetryPolicy(5, uri, _logger)
                    .ExecuteAsync(async () => {
                            HttpRequestMessage message = CreateRequest(HttpMethod.Get, uri, apiKey);
                            return await _client.SendAsync(message);
                        })
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                throw new HttpRequestException($"Error when getting permanent API key {name}", ex);
            }

            string jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonGetPermanentApiKeyResponse jsonGetKeyResponse = Deserialize<JsonGetPermanentApiKeyResponse>(jsonString);

            // SingleOrDefault yields null for an empty list and throws InvalidOperationException
            // if two or more keys come back.
            return jsonGetKeyResponse.Keys.SingleOrDefault();
        }

        /// <summary>
        /// POSTs the request and returns the response body parsed as the created key.
        /// </summary>
        public async Task<AuthApiKey> CreatePermanentApiKeyAsync(string apiKey, CreatePermanentApiKeyRequest request)
        {
            Uri uri = new Uri(_baseUri, KeysRoute);
            HttpResponseMessage response;
            try
            {
                response = await _httpResiliencePolicies
                    .GetWaitAndRetryPolicy(5, uri, _logger)
                    .ExecuteAsync(async () => {
                            HttpRequestMessage message = CreateRequest(HttpMethod.Post, uri, apiKey, request);
                            return await _client.SendAsync(message);
                        })
                    .ConfigureAwait(false);

                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                throw new HttpRequestException($"Error when creating permanent API key {request.Name} in workspace {request.DefaultWorkspace}", ex);
            }

            string jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return Deserialize<AuthApiKey>(jsonString);
        }

        /// <summary>
        /// Sends DELETE to the key's own route and checks only the status; the response body is
        /// never read.
        /// </summary>
        public async Task DeletePermanentApiKeyAsync(string apiKey, string apiKeyId)
        {
            Uri uri = new Uri(_baseUri, string.Format(CultureInfo.InvariantCulture, DeleteKeyRoute, apiKeyId));
            try
            {               
                var response = await _httpResiliencePolicies
                    .GetWaitAndRetryPolicy(5, uri, _logger)
                    .ExecuteAsync(async () => {
                            HttpRequestMessage message = CreateRequest(HttpMethod.Delete, uri, apiKey);
                            return await _client.SendAsync(message);
                        })
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                throw new HttpRequestException("Error when deleting API key " + apiKeyId, ex);
            }
        }

        private static string Serialize(object obj)
        {
            return JsonUtilities.Serialize(obj);
        }

        private static T Deserialize<T>(string json)
        {
            return JsonUtilities.Deserialize<T>(json);
        }

        /// <summary>
        /// Response shape of the template listing; each template maps only its Id.
        /// </summary>
        private class JsonGetPolicyTemplatesResponse
        {
            public List<JsonPolicyTemplate> PolicyTemplates { get; set; }
        }

        private class JsonPolicyTemplate
        {
            public string Id { get; set; }
        }

        /// <summary>
        /// Policy returned on creation; CreatePolicyAsync reads its Id.
        /// </summary>
        private class JsonPolicy
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public string Type { get; set; }

            public IEnumerable<JsonStatement> Statements { get; set; }

            public Dictionary<string, string> Properties { get; set; }
        }

        private class JsonStatement
        {
            public IEnumerable<string> Actions { get; set; }

            public IEnumerable<string> Resource { get; set; }

            public string Workspace { get; set; }
        }

        private class JsonGetPermanentApiKeyResponse
        {
            public IEnumerable<AuthApiKey> Keys { get; set; }
        }
    }
}
