using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemLink.ServiceBase;

namespace NationalInstruments.SystemsManagementService.Infrastructure.FileIngestion
{
    /// <summary>
    /// The client to interact with the File Ingestion Service.
    /// </summary>
    public class FileIngestionClient : IFileIngestionClient
    {
        // The router path for upload files
        private const string UploadFilesRoute = "nifile/v1/service-groups/Default/upload-files";

        // The file name the file ingestion service will use for downloading
        private const string FileName = "SystemsSoftwareReport.csv";

        /// <summary>
        /// Used as the base address only when neither the configured service URI nor the value
        /// assigned to BaseAddress is set.
        /// </summary>
        private static readonly Uri LocalhostUri = new Uri("http://localhost/");

        /// <summary>
        /// Shared by every instance because the policy object carries no per-client state here.
        /// </summary>
        private static readonly HttpResiliencePolicies _httpResiliencePolicies = new HttpResiliencePolicies();

        private readonly HttpClient _client;

        private readonly ILogger _logger;

        private readonly Uri _fileIngestionServiceUri;

        /// <summary>
        /// Always non-null after construction, because the setter falls back to the localhost URI.
        /// </summary>
        private Uri _baseAddress;

        public FileIngestionClient(HttpClient httpClient, ILogger logger, Uri fileIngestionServiceUri)
        {
            _client = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _fileIngestionServiceUri = fileIngestionServiceUri;
            // Goes through the setter so that a null service URI still yields a usable base
            // address.
            BaseAddress = fileIngestionServiceUri;
        }

        public Uri BaseAddress
        {
            get => _baseAddress;
            // A configured service URI always wins, so later assignments cannot redirect uploads.
            // Only when it is null is the assigned value used, falling back to localhost.
            set => _baseAddress = _fileIngestionServiceUri ?? value ?? LocalhostUri;
        }

        /// <summary>
        /// Uploads a results file to the file ingestion service.
        /// </summary>
        /// <param name="orgId">The workspace where the file will be stored.</param>
        /// <param name="apiKey">The auth key used to upload the file.</param>
        /// <param name="data">The data for the file to upload.</param>
        /// <returns>Returns a task with the URI for the file.</returns>
        public async Task<string> UploadFile(string orgId, string apiKey, string data)
        {
            // The route has no leading slash, so it is appended to the base path instead of
            // replacing it, provided the base address ends with a slash.
            var uploadUri = new Uri(BaseAddress, UploadFilesRoute);
            try
            {
                // Retries up to 5 times on the policy's terms. The request is built inside the
                // delegate because an HttpRequestMessage cannot be sent twice.
                using var response = await _httpResiliencePolicies.GetWaitAndRetryPolicy(5, uploadUri, _logger).ExecuteAsync(async () =>
                {
                    using var requestMessage = CreateRequestMessage(uploadUri, orgId, apiKey, data);
                    return await _client.SendAsync(requestMessage);
                }).ConfigureAwait(false);

                // A non-success status after retries yields null rather than an exception.
                return await GetResultFromResponse(response).ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpRequestException || e is InvalidOperationException || e is TaskCanceledException || e is JsonException)
            {
                _logger.LogError($"UploadFile failed with exception: {e}");
                // Callers must treat null as a failed upload.
                return null;
            }
        }

        private HttpRequestMessage CreateRequestMessage(Uri uri, string orgId, string apiKey, string data)
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Post, uri);
            requestMessage.Headers.Add("x-ni-api-key", apiKey);
            requestMessage.Headers.Add("X-Org-Id", orgId);

            // Build request file content and add to multipart content using the same name as
            // the client's upload_file function in the file ingestion service.
            var fileContent = new MultipartFormDataContent();
            var contentBytes = Encoding.UTF8.GetBytes(data);
            // Form field name "file" and the fixed file name are what the ingestion service reads
            // from the multipart body.
            fileContent.Add(new StreamContent(new MemoryStream(contentBytes)), "file", FileName);
            requestMessage.Content = fileContent;
            return requestMessage;
        }

        private async Task<string> GetResultFromResponse(HttpResponseMessage response)
        {
            try
            {
                // Converts a non-success status into an exception so it is logged and reported as
                // null.
                response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError($"UploadFile failed with exception: {ex}");
                return null;
            }

            return await GetUriFromResponse(response).ConfigureAwait(false);
        }

        private async Task<string> GetUriFromResponse(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Expects a flat JSON object of string values. A body that is not one makes
            // deserialization throw, and UploadFile logs that and returns null.
            var deserializedResponse = JsonSerializer.Deserialize<IReadOnlyDictionary<string, string>>(body);
            // A null body or a missing "uri" key returns null, which looks the same as a failed
            // upload.
            string fileUri = null;
            deserializedResponse?.TryGetValue("uri", out fileUri);
            return fileUri;
        }
    }
}
