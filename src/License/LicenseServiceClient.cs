/*
 * Sends JSON license requests to a license service for an org and API key: each public call builds
 * its request object, serializes it, posts it through PostAsync and, for statuses and checkout,
 * deserializes the reply. PostAsync resolves the route against the base URI and wraps the send in
 * a wait-and-retry policy from a factory shared by all instances. HttpRequestException and
 * JsonException are logged and end in a null result or a plain return instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemLink.ServiceBase;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.License
{
    /// <inheritdoc />
    public class LicenseServiceClient : ILicenseServiceClient
    {
        /// <summary>
        /// Static, so every client instance shares one policy factory.
        /// </summary>
        private static readonly HttpResiliencePolicies _httpResiliencePolicies = new HttpResiliencePolicies();
        private readonly Uri _baseUri;
        private readonly HttpClient _client;
        private readonly ILogger _logger;

        public const string GetComponentStatusesRoute = "nilicense/v1/components/statuses";
        private const string CheckoutUserLicensesRoute = "nilicense/v1/components/checkout-user-licenses";
        private const string CheckInUserLicensesRoute = "nilicense/v1/components/checkin-user-licenses";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="httpClient">http client</param>
        /// <param name="logger">logger</param>
        /// <param name="licenseServiceUri">licenseservice uri</param>
        public LicenseServiceClient(HttpClient httpClient, ILogger logger, Uri licenseServiceUri)
        {
            // All three dependencies are required; any null argument throws ArgumentNullException
            // naming it.
            _baseUri = licenseServiceUri ?? throw new ArgumentNullException(nameof(licenseServiceUri));
            _client = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<GetComponentStatusesResponse> GetComponentStatuses(
            string orgId,
            string apiKey,
            IEnumerable<ComponentStatusRequest> statusRequests)
        {
            try
            {
                var request = new GetComponentStatusesRequest(statusRequests);
                var jsonBody = Serialize(request);

                var response = await PostAsync(GetComponentStatusesRoute, orgId, apiKey, jsonBody).ConfigureAwait(false);

                // The body is read and deserialized without checking the status code; text that is
                // not valid JSON for the response type raises JsonException, which the filter
                // below catches.
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return Deserialize<GetComponentStatusesResponse>(body);
            }
            catch (Exception e) when (e is HttpRequestException || e is JsonException)
            {
                // If a call to GetComponentStatus fails, we log an error and move on, as licensing is currently optional.
                _logger.LogError($"GetComponentStatus failed with exception: {e}");
                // Null stands for any caught failure, so callers must handle it; other exception
                // types, such as TaskCanceledException, still propagate.
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<CheckoutUserLicensesResponse> CheckOutUserLicenses(
            string orgId,
            string apiKey,
            IEnumerable<ComponentStatusRequest> components,
            IEnumerable<string> users)
        {
            try
            {
                var request = new CheckoutUserLicensesRequest(components, users);
                var jsonBody = Serialize(request);

                var response = await PostAsync(CheckoutUserLicensesRoute, orgId, apiKey, jsonBody).ConfigureAwait(false);

                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return Deserialize<CheckoutUserLicensesResponse>(body);
            }
            catch (Exception e) when (e is HttpRequestException || e is JsonException)
            {
                // If a call to CheckoutLicenses fails, we log an error and move on, as licensing is currently optional.
                _logger.LogError($"CheckoutUserLicenses failed with exception: {e}");
                // As with statuses, null means the checkout could not be completed or parsed.
                return null;
            }
        }

        /// <inheritdoc />
        public async Task CheckInUserLicenses(
            string orgId,
            string apiKey,
            IEnumerable<ComponentStatusRequest> components,
            IEnumerable<string> users)
        {
            try
            {
                var request = new CheckInUserLicensesRequest(components, users);
                var jsonBody = Serialize(request);

                var response = await PostAsync(CheckInUserLicensesRoute, orgId, apiKey, jsonBody).ConfigureAwait(false);
                // A non-success status throws HttpRequestException here, which the filter below
                // catches and logs, so the caller sees a normal completion either way.
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e) when (e is HttpRequestException || e is JsonException)
            {
                _logger.LogError($"CheckinUserLicenses failed with exception: {e}");
            }
        }

        /// <inheritdoc />
        public async Task<HttpResponseMessage> PostAsync(string route, string orgId, string apiKey, string jsonBody)
        {
            // Relative resolution depends on the base path's trailing slash: a base path /api/
            // yields /api/nilicense/v1/..., while /api yields /nilicense/v1/... because the last
            // segment is replaced.
            var uri = new Uri(_baseUri, route);

            // A new policy is requested on every call, passing 5, the target URI and this client's
            // logger to the shared factory.
            var policy = _httpResiliencePolicies.GetWaitAndRetryPolicy(5, uri, _logger);
            return await policy.ExecuteAsync(async () =>
            {
                // The message is built inside the lambda because HttpClient refuses to send one
                // HttpRequestMessage twice, so each retry attempt needs a fresh instance.
                var requestMessage = CreateRequestMessage(uri, orgId, apiKey, jsonBody);
                return await _client.SendAsync(requestMessage);
            }).ConfigureAwait(false);
        }

        private HttpRequestMessage CreateRequestMessage(Uri uri, string orgId, string apiKey, string jsonBody)
        {
            // Every request carries the org id and API key as headers and the body as UTF-8 with
            // content type application/json.
            var request = new HttpRequestMessage(
                HttpMethod.Post,
                uri)
                {
                    Headers =
                    {
                        { "X-Org-Id", orgId },
                        { "x-ni-api-key", apiKey }
                    },
                    Content = new StringContent(jsonBody, Encoding.UTF8, "application/json"),
                };
            return request;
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
