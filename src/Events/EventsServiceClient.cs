using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemLink.ServiceBase;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Events
{
    /// <summary>
    /// A client for interacting with the SLE Events Service.
    /// </summary>
    public class EventsServiceClient : IEventsServiceClient
    {
        private const string RetrieveEventsRoute = "nisysmgmtevent/v1/events/retrieve";
        private const string AcknowledgeEventRoute = "nisysmgmtevent/v1/events/acknowledge";

        private readonly Uri _baseUri;

        private readonly HttpClient _client;

        private readonly ILogger _logger;

        /// <summary>
        /// Shared by every instance because the policy object carries no per-client state here.
        /// </summary>
        private static readonly HttpResiliencePolicies _httpResiliencePolicies = new();

        /// <summary>
        /// Constructs instance of <see cref="EventsServiceClient"/>.
        /// </summary>
        /// <param name="httpClient">Http client for talking with service.</param>
        /// <param name="logger">Logger instance.</param>
        /// <param name="eventsServiceUri">Base URI for which to send requests.</param>
        public EventsServiceClient(HttpClient httpClient, ILogger logger, Uri eventsServiceUri)
        {
            // Arguments are not null-checked here. A null base URI fails on the first request.
            _baseUri = eventsServiceUri;
            _client = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// Acknowledges new event.
        /// </summary>
        /// <param name="orgId">The ID of the organization to which the event belongs.</param>
        /// <param name="apiKey">The API key used for auth.</param>
        /// <param name="eventId">The ID of the event to acknowledge.</param>
        /// <returns>Async task.</returns>
        public async Task AcknowledgeEvent(string orgId, string apiKey, string eventId)
        {
            try
            {
                var request = new AcknowledgeEventRequest(eventId);
                // Body is {"id":"<eventId>"}.
                var jsonBody = Serialize(request);
                using var response = await PostAsync(AcknowledgeEventRoute, orgId, apiKey, jsonBody).ConfigureAwait(false);
                // Failures, including a non-success status after retries, are only logged. Callers
                // cannot tell whether the event was acknowledged.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e) when (e is HttpRequestException || e is JsonException)
            {
                _logger.LogError("Acknowledge event failed with exception: " + e.Message);
            }
        }

        /// <summary>
        /// Retrieves new events.
        /// </summary>
        /// <param name="orgId">The ID of the organization to which the event belongs.</param>
        /// <param name="apiKey">The API key used for auth.</param>
        /// <param name="count">Max quantity of events to retrieve.</param>
        /// <returns>Async task.</returns>
        public async Task<RetrieveEventsResponse> RetrieveEvents(string orgId, string apiKey, int count)
        {
            try
            {
                var request = new RetrieveEventsRequest(count);
                var jsonBody = Serialize(request);
                using var response = await PostAsync(RetrieveEventsRoute, orgId, apiKey, jsonBody).ConfigureAwait(false);
                // A non-success status after retries is logged below and gives null.
                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return Deserialize<RetrieveEventsResponse>(body);
            }
            catch (Exception ex)
            {
                _logger.LogError("Retrieving events failed with exception: " + ex.Message);
                return null;
            }
        }

        private async Task<HttpResponseMessage> PostAsync(string route, string orgId, string apiKey, string jsonBody)
        {
            // The route has no leading slash, so the base URI must end with a slash to keep its
            // path.
            var uri = new Uri(_baseUri, route);
            // The request is rebuilt on each retry, because a sent HttpRequestMessage cannot be
            // reused.
            return await _httpResiliencePolicies.GetWaitAndRetryPolicy(5, uri, _logger).ExecuteAsync(async () =>
            {
                var requestMessage = CreateRequestMessage(uri, orgId, apiKey, jsonBody);
                return await _client.SendAsync(requestMessage);
            }).ConfigureAwait(false);
        }

        private HttpRequestMessage CreateRequestMessage(Uri uri, string orgId, string apiKey, string jsonBody)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
            requestMessage.Headers.Add("X-Org-Id", orgId);
            requestMessage.Headers.Add("x-ni-api-key", apiKey);
            requestMessage.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            return requestMessage;
        }

        private static string Serialize(object obj)
        {
            return JsonUtilities.Serialize(obj);
        }

        private static T Deserialize<T>(string json)
        {
            return JsonUtilities.Deserialize<T>(json);
        }
    }
}
