/*
 * Drives SaltClient against the HTTP endpoints of the StubServer fixture. The tests cover key
 * management, running a job and reading its return event from the events endpoint, wheel functions
 * for the token, fingerprint, pillar files and credentials, refused calls, and the request bodies
 * built for jobs and wheels. IClassFixture shares one server across all tests in the class, so
 * data such as pending keys persists between tests. Each test instance builds its own client from
 * the fixture's default settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using NationalInstruments.SystemsManagementService.Infrastructure.Errors;
using NationalInstruments.SystemsManagementService.Infrastructure.Events;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;
using NationalInstruments.SystemsManagementService.Infrastructure.Salt;
using Xunit;

namespace Tests
{
    public class SaltClientTests : IClassFixture<StubServer>
    {
        private readonly StubServer _server;
        private readonly SaltClient _salt;

        public SaltClientTests(StubServer server)
        {
            _server = server;
            _salt = new SaltClient(server.SaltSettings(), new RecordingLogger());
        }

        /// <summary>
        /// Posts a JSON object carrying the id to "stub/minions", which adds it to the server's
        /// pending keys.
        /// </summary>
        private async Task AddPending(params string[] ids)
        {
            foreach (var id in ids)
            {
                await _server.Post("stub/minions", $"{{\"id\":\"{id}\"}}");
            }
        }

        [Fact]
        public async Task ManagesKeys()
        {
            await AddPending("a1", "r1", "d1");
            // The check uses ">= 3" because the server starts with "pending-1" already pending,
            // and other tests share it.
            Assert.True((await _salt.GetSaltKeysAsync(Store.Org)).PendingCount >= 3);

            var result = await _salt.ManageKeysAsync(Store.Org, new[]
            {
                new MinionKeyActionRequestModel { Id = "a1", Action = ManageKeysAction.Accept },
                new MinionKeyActionRequestModel { Id = "r1", Action = ManageKeysAction.Reject },
                new MinionKeyActionRequestModel { Id = "d1", Action = ManageKeysAction.Delete },
                new MinionKeyActionRequestModel { Id = "unknown", Action = ManageKeysAction.ActivateAccept },
            });

            // All three known ids appear in ActivateAcceptSucceededIds, even though their actions
            // were Accept, Reject and Delete. The unknown id is the only failure.
            Assert.Equal(new[] { "a1", "d1", "r1" }, result.ActivateAcceptSucceededIds.OrderBy(id => id));
            Assert.Equal(new[] { "unknown" }, result.FailedIds);
            var keys = await _salt.GetSaltKeysDetailedAsync(Store.Org);
            Assert.Contains("a1", keys.MinionsAccepted.Keys);
            Assert.Contains("r1", keys.MinionsRejected.Keys);
            Assert.DoesNotContain("d1", keys.MinionsPending.Keys.Concat(keys.MinionsAccepted.Keys));
            // The value stored for an accepted key is PEM public key text.
            Assert.StartsWith("-----BEGIN PUBLIC KEY-----", keys.MinionsAccepted["a1"]);
        }

        [Fact]
        public async Task RunsAJobAndItsReturnIsPublished()
        {
            // Generates and approves a key pair for "job-target" so that the job has an accepted
            // target.
            var (privateKey, publicKey) = await _salt.GenerateApprovedKeys(Store.Org, "job-target");
            Assert.Contains("PRIVATE KEY", privateKey);
            var job = Store.Job("job-target", "test.ping");
            // The null argument list must still go out as an empty list, as the zero-length "arg"
            // assert below confirms.
            job.Config.Arg = null;

            await _salt.ExecuteJobAsync(job);

            var events = new EventsServiceClient(new HttpClient(), new RecordingLogger(), _server.Address);
            // The return event is named "salt/job/{jid}/ret/{target}". Its metadata carries the
            // orgId from the job's metadata.
            var returned = (await events.RetrieveEvents(Store.Org, "key", 100)).Events.Single(e => e.Name == $"salt/job/{job.Jid}/ret/job-target");
            var data = JsonDocument.Parse(returned.Data).RootElement;
            Assert.Equal("test.ping", data.GetProperty("return")[0].GetProperty("fun").GetString());
            Assert.Equal(0, data.GetProperty("return")[0].GetProperty("arg").GetArrayLength());
            Assert.Equal(Store.Org, data.GetProperty("metadata").GetProperty("orgId").GetString());
        }

        [Fact]
        public async Task RunsTheServiceWheels()
        {
            Assert.False(string.IsNullOrEmpty(await _salt.GetToken()));
            // The fingerprint is 32 lowercase hex pairs separated by colons.
            Assert.Matches("^([0-9a-f]{2}:){31}[0-9a-f]{2}$", await _salt.GetSaltMasterFingerprint(Store.Org));
            Assert.True((await _salt.WriteHttpCredentials(Store.Org, "#!json\r\n{}", "http_w1.sls")).Success);
            // The pillar file is stored byte for byte as it was written.
            Assert.Equal("#!json\r\n{}", await _server.Get("stub/pillar/http_w1.sls"));

            var first = (IDictionary<string, object>)(await _salt.ValidateOrCreateRabbitMQCredentials(Store.Org, "w1")).Return;
            var second = (IDictionary<string, object>)(await _salt.ValidateOrCreateRabbitMQCredentials(Store.Org, "w1")).Return;
            // The first call creates the credentials and the second finds them already present.
            Assert.Equal((true, false), ((bool)first["created"], (bool)second["created"]));

            await _salt.DeleteMinionsSaltData(Store.Org, new[] { "w1" });
            // Once the data is deleted, the pillar file is gone, and GetStringAsync throws on the
            // non-success response.
            await Assert.ThrowsAsync<HttpRequestException>(() => _server.Get("stub/pillar/http_w1.sls"));
        }

        [Fact]
        public async Task RefusedCallsEndInErrors()
        {
            var wrong = new SaltClient(_server.SaltSettings("wrong"), new RecordingLogger());

            // With the wrong password, the token request throws HttpRequestException, while the
            // wheel call surfaces the failure as SkylineRuntimeException.
            await Assert.ThrowsAsync<HttpRequestException>(() => wrong.GetToken());
            await Assert.ThrowsAsync<SkylineRuntimeException>(() => wrong.ExecuteWheelAsync(Store.Org, new SaltWheel { Fun = "key.print", Arg = new List<object> { "*" } }));
            // An unknown wheel function also ends in SkylineRuntimeException, even with valid
            // credentials.
            await Assert.ThrowsAsync<SkylineRuntimeException>(() => _salt.ExecuteWheelAsync(Store.Org, new SaltWheel { Fun = "no.such" }));
        }

        [Fact]
        public void RequestsCarryEmptyListsForMissingArguments()
        {
            var job = Store.Job("m1", "test.ping");
            job.AppendFunction("test.echo", new List<object> { "x" });
            job.Config.Arg[0] = null;

            var run = SaltClient.GetSaltApiRunJobRequestData(job);
            var wheel = SaltClient.GetSaltApiRunWheelRequestData(new SaltWheel { Fun = "key.print" });

            // The null first argument list is sent as an empty list, and the second is sent
            // unchanged.
            Assert.Equal(new[] { new List<object>(), new List<object> { "x" } }, (List<List<object>>)run["arg"]);
            // Jobs are sent with the "local_async" client and the "list" target type.
            Assert.Equal(("local_async", "list"), ((string)run["client"], (string)run["tgt_type"]));
            // A wheel with no arguments still sends an empty "arg" list and an empty "kwarg"
            // dictionary.
            Assert.Empty((List<object>)wheel["arg"]);
            Assert.Empty((Dictionary<string, object>)wheel["kwarg"]);
        }
    }
}
