/*
 * Exercises the licence, file-ingestion and user-services clients and the minion HTTP credential
 * generator against one shared stub server, checking results, logged errors and thrown exceptions.
 * xUnit creates one StubServer for the whole class and passes it to each test instance. The
 * licence and file clients are checked to log failures and return null. The user-services client
 * is checked to throw HttpRequestException instead. The generator tests go through the stub's Salt
 * endpoint to read back the pillar files it writes, and through the user-services client to check
 * the keys it creates or deletes.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using NationalInstruments.SystemsManagementService.Infrastructure.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.FileIngestion;
using NationalInstruments.SystemsManagementService.Infrastructure.License;
using NationalInstruments.SystemsManagementService.Infrastructure.Minion;
using NationalInstruments.SystemsManagementService.Infrastructure.Salt;
using Xunit;

namespace Tests
{
    public class WebServicesTests : IClassFixture<StubServer>
    {
        private readonly StubServer _server;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty logger and
        /// error counts such as the 2 below cover only that test's calls.
        /// </summary>
        private readonly RecordingLogger _logger = new RecordingLogger();
        private readonly HttpClient _http = new HttpClient();

        public WebServicesTests(StubServer server)
        {
            _server = server;
        }

        [Fact]
        public async Task LicenceServiceRefusesEveryLicence()
        {
            var licences = new LicenseServiceClient(_http, _logger, _server.Address);
            var components = new[] { new ComponentStatusRequest("systems", "1.0") };

            // The stub accepts "key" but reports the component as NotLicensed, so Single() also
            // checks that exactly one status comes back for the one request.
            var status = (await licences.GetComponentStatuses(Store.Org, "key", components)).Result.Single();
            var checkout = await licences.CheckOutUserLicenses(Store.Org, "key", components, new[] { "ann", "bob" });
            // The check-in returns nothing, so its failure is visible only as an error logged with
            // the "CheckinUserLicenses failed" prefix.
            await licences.CheckInUserLicenses(Store.Org, "key", components, new[] { "ann" });

            Assert.Equal(("systems", LicenseStatus.NotLicensed), (status.Name, status.Status));
            Assert.Empty(checkout.Successes);
            Assert.Equal(new[] { "ann", "bob" }, checkout.Failures.Select(f => f.User));
            Assert.All(checkout.Failures, f => Assert.Equal(LicenseStatus.NotLicensed, f.ComponentStatus.Status));
            Assert.Contains(_logger.Errors, e => e.StartsWith("CheckinUserLicenses failed"));
        }

        [Fact]
        public async Task AFailedLicenceCallIsLoggedAndGivesNull()
        {
            var licences = new LicenseServiceClient(_http, _logger, _server.Address);

            // An empty key makes the stub refuse the call; the client logs it and returns null
            // instead of throwing, so two failed calls leave exactly two errors.
            Assert.Null(await licences.GetComponentStatuses(Store.Org, "", new[] { new ComponentStatusRequest("systems", "1.0") }));
            Assert.Null(await licences.CheckOutUserLicenses(Store.Org, "", new ComponentStatusRequest[0], new[] { "ann" }));
            Assert.Equal(2, _logger.Errors.Count);
        }

        [Fact]
        public async Task UploadsAFileAndGivesItsUri()
        {
            var files = new FileIngestionClient(_http, _logger, _server.Address);

            var uri = await files.UploadFile(Store.Org, "key", "system,version\nm1,1.0\n");
            // The returned URI is fetched with the same API key header to prove the stored content
            // matches the uploaded text exactly.
            var request = new HttpRequestMessage(HttpMethod.Get, uri) { Headers = { { "x-ni-api-key", "key" } } };

            Assert.Equal("system,version\nm1,1.0\n", await (await _http.SendAsync(request)).Content.ReadAsStringAsync());
            // The refused upload adds the only logged error in this test, since the successful one
            // logs nothing.
            Assert.Null(await files.UploadFile(Store.Org, "", "refused"));
            Assert.Single(_logger.Errors);
        }

        [Fact]
        public async Task ManagesPolicyTemplatesPoliciesAndKeys()
        {
            var auth = new SystemsUserServicesClient(_server.Address, _http, _logger);

            // Filters combine: Service type with a true last argument yields only the service
            // template, a name yields the user template, an id list yields both, and false as the
            // last argument yields none.
            Assert.Equal(new[] { "template-service" }, await auth.GetPolicyTemplateIdsAsync("key", null, PolicyTemplateType.Service, null, true));
            Assert.Equal(new[] { "template-user" }, await auth.GetPolicyTemplateIdsAsync("key", null, null, "Systems user", null));
            Assert.Equal(2, (await auth.GetPolicyTemplateIdsAsync("key", new[] { "template-user", "template-service" }, null, null, null)).Count());
            Assert.Empty(await auth.GetPolicyTemplateIdsAsync("key", null, null, null, false));

            var policyId = await auth.CreatePolicyAsync("key", new CreateRolePolicyFromTemplateRequest("p", "template-service", "ws-1"));
            var created = await auth.CreatePermanentApiKeyAsync("key", new CreatePermanentApiKeyRequest("k1", new[] { policyId }, "ws-1"));
            var read = await auth.GetPermanentApiKeyAsync("key", "k1");
            Assert.Equal(created.Id, read.Id);
            Assert.False(string.IsNullOrEmpty(created.Secret));

            await auth.DeletePermanentApiKeyAsync("key", created.Id);
            Assert.Null(await auth.GetPermanentApiKeyAsync("key", "k1"));
            // Unlike the licence and file clients, this client throws on failure: deleting an
            // already deleted key, using an unknown template and passing a null key each raise
            // HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => auth.DeletePermanentApiKeyAsync("key", created.Id));
            await Assert.ThrowsAsync<HttpRequestException>(() => auth.CreatePolicyAsync("key", new CreateRolePolicyFromTemplateRequest("p", "none", "ws-1")));
            await Assert.ThrowsAsync<HttpRequestException>(() => auth.GetPermanentApiKeyAsync(null, "k1"));
        }

        /// <summary>
        /// The generator is wired to the same stub through a Salt client and a fresh Store's
        /// minions. The user-services client is returned too, so tests can inspect the keys the
        /// generator creates.
        /// </summary>
        private (MinionHttpCredentialsGenerator Generator, SystemsUserServicesClient Auth) Generator(TestSettings settings)
        {
            var auth = new SystemsUserServicesClient(_server.Address, _http, _logger);
            var salt = new SaltClient(_server.SaltSettings(), _logger);
            return (new MinionHttpCredentialsGenerator(salt, StubServer.UserServices(), auth, new Store().Minions, settings), auth);
        }

        private async Task<JsonElement> Credentials(string minionId)
        {
            var file = await _server.Get($"stub/pillar/http_{minionId}.sls");
            Assert.StartsWith("#!json\r\n", file);
            // The header "#!json\r\n" is 8 characters, so Substring(8) leaves just the JSON body.
            return JsonDocument.Parse(file.Substring(8)).RootElement.GetProperty("http");
        }

        [Fact]
        public async Task GeneratesHttpCredentialsForASystem()
        {
            var (generator, auth) = Generator(new TestSettings());
            generator.SetInitialWebServerProperties(new Uri("https://server/"), "cert");

            Assert.True(await generator.GenerateHttpCredentials(Store.Org, "h1", "ws-2"));
            var first = await Credentials("h1");
            // With a null workspace the generator falls back to "ws-default", and regenerating
            // issues a new api_key. The key's name follows the pillar file, as in "http_h1.sls".
            Assert.True(await generator.GenerateHttpCredentials(Store.Org, "h1", null));
            var second = await Credentials("h1");

            Assert.Equal(("https://server/", "cert", "ws-2", false), (first.GetProperty("uri").GetString(), first.GetProperty("certificate").GetString(), first.GetProperty("workspace").GetString(), first.GetProperty("uriIsOverridden").GetBoolean()));
            Assert.Equal("ws-default", second.GetProperty("workspace").GetString());
            Assert.NotEqual(first.GetProperty("api_key").GetString(), second.GetProperty("api_key").GetString());
            Assert.NotNull(await auth.GetPermanentApiKeyAsync("key", "http_h1.sls"));

            await generator.DeletePermanentApiKeys(Store.Org, new[] { "h1" });
            Assert.Null(await auth.GetPermanentApiKeyAsync("key", "http_h1.sls"));
        }

        [Fact]
        public void WebServerPropertiesHonourOverridesAndSignalEachChangeOnce()
        {
            // The overridden certificate "fixed" wins over "cert-a", "cert-b" and "cert-c". Across
            // the three calls the URI changes once and the effective certificate never changes, so
            // the handler runs once in total.
            var (generator, _) = Generator(new TestSettings { PillarOverriddenCertificate = "fixed" });
            var changes = 0;
            generator.WebServerPropertiesChanged += (s, e) => changes++;

            generator.SetInitialWebServerProperties(new Uri("https://a/"), "cert-a");
            generator.UpdateWebServerProperties(new Uri("https://b/"), "cert-b");
            generator.UpdateWebServerProperties(new Uri("https://b/"), "cert-c");

            Assert.Equal((new Uri("https://b/"), "fixed", false, 1), (generator.WebServerUri, generator.WebServerCertificate, generator.UriIsOverridden, changes));
        }
    }
}
