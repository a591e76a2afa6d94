/*
 * Drives the Salt event listeners against a shared StubServer fixture: a table of tagged events is
 * posted to the stub, the listener turns them into typed events, and Record writes each raised
 * event as a string into a queue the tests compare. The stream listener is also checked for
 * reconnecting and for logging a failed reconnect, the events-service listener for acknowledging
 * handled events and keeping bad ones, and SaltApiSemaphore for releasing waiters in order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Events;
using NationalInstruments.SystemsManagementService.Infrastructure.Salt;
using Xunit;

namespace Tests
{
    public class ListenerTests : IClassFixture<StubServer>
    {
        private readonly StubServer _server;
        private readonly SaltClient _salt;
        /// <summary>
        /// Handlers may run on other threads, hence a concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<string> _raised = new ConcurrentQueue<string>();

        public ListenerTests(StubServer server)
        {
            _server = server;
            _salt = new SaltClient(server.SaltSettings(), new RecordingLogger());
        }

        private void Record(SaltListenerBase listener)
        {
            listener.Connected += (s, e) => Raised("connected");
            // Success, retcode and return are joined with commas, so the scalar first table entry
            // is expected as True 0 pong and the list entry as True,False 0,1 a,b.
            listener.JobCompleted += (s, e) => Raised($"job {e.JobResult.Jid} {e.JobResult.Id} {string.Join(",", e.JobResult.Success)} {string.Join(",", e.JobResult.RetCode)} {string.Join(",", e.JobResult.Return)}");
            listener.JobProgress += (s, e) => Raised($"progress {e.JobProgress.Jid} {e.JobProgress.ProgressInfo["percent"]}");
            listener.MinionsPresent += (s, e) => Raised($"present {string.Join(",", e.PresentMinions)}");
            listener.MinionsDisconnected += (s, e) => Raised($"lost {string.Join(",", e.LostMinions)}");
            listener.PackagesChanged += (s, e) => Raised($"packages {e.MinionId} {e.OrgId}");
            listener.FeedsChanged += (s, e) => Raised($"feeds {e.MinionId}");
            listener.GrainsChanged += (s, e) => Raised($"grains {e.MinionId} {e.Data["os"]}");
            listener.StatusChanged += (s, e) => Raised($"status {e.MinionId} {e.Data["cpu"]}");
            listener.SysapiInfoChanged += (s, e) => Raised($"sysapi {e.MinionId} {e.Data.Single()}");
        }

        /// <summary>
        /// Completes at once, giving each handler the Task it must return.
        /// </summary>
        private Task Raised(string what)
        {
            _raised.Enqueue(what);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each row is a tag, its JSON data and the string Record should produce, with null for
        /// events that must raise nothing: a return without success and a presence change that
        /// loses no minion.
        /// </summary>
        private static readonly (string Tag, string Data, string Raised)[] Events =
        {
            ("salt/job/j1/ret/m1", "{\"jid\":\"j1\",\"id\":\"m1\",\"success\":true,\"retcode\":0,\"return\":\"pong\"}", "job j1 m1 True 0 pong"),
            ("salt/job/j3/ret/m2", "{\"jid\":\"j3\",\"id\":\"m2\",\"success\":[true,false],\"retcode\":[0,1],\"return\":[\"a\",\"b\"]}", "job j3 m2 True,False 0,1 a,b"),
            ("salt/job/j2/ret/m1", "{\"jid\":\"j2\",\"id\":\"m1\",\"retcode\":0}", null),
            ("salt/minion/pkg_progress", "{\"id\":\"m1\",\"data\":{\"jid\":\"j1\",\"progress_info\":{\"percent\":40}}}", "progress j1 40"),
            ("salt/presence/present", "{\"present\":[\"m1\",\"m2\"],\"_stamp\":\"2026-12-14T00:00:00.000000\"}", "present m1,m2"),
            ("salt/presence/change", "{\"lost\":[],\"new\":[\"m3\"],\"_stamp\":\"2026-12-14T00:00:00.000000\"}", null),
            ("salt/presence/change", "{\"lost\":[\"m2\"],\"_stamp\":\"2026-12-14T00:00:00.000000\"}", "lost m2"),
            ("nisysmgmt/package/change/m1", "{\"id\":\"m1\",\"path\":\"p\",\"change\":\"c\"}", "packages m1 org-1"),
            ("salt/beacon/m2/inotify//var/lib/opkg/status", "{\"id\":\"m2\",\"path\":\"p\",\"change\":\"c\"}", "packages m2 org-1"),
            ("salt/beacon/m1/inotify//etc/opkg", "{\"id\":\"m1\"}", "feeds m1"),
            ("nisysmgmt/grains/update/m1", "{\"id\":\"m1\",\"data\":{\"data\":{\"os\":\"linux\"}}}", "grains m1 linux"),
            ("nisysmgmt/status/update/m1", "{\"id\":\"m1\",\"data\":{\"data\":{\"cpu\":3}}}", "status m1 3"),
            ("nisysmgmt/sysapi/update/m1", "{\"id\":\"m1\",\"data\":{\"data\":[\"api\"]}}", "sysapi m1 api"),
        };

        private async Task PublishAll()
        {
            foreach (var (tag, data, _) in Events)
            {
                // Splices the orgId pair in right after the opening brace, so data {"id":"m1"} is
                // posted as {"orgId":"…","id":"m1"} with Store.Org as the value.
                var withOrg = data.Insert(1, $"\"orgId\":\"{Store.Org}\",");
                await _server.Post("stub/events", $"{{\"tag\":\"{tag}\",\"data\":{withOrg}}}");
            }
        }

        /// <summary>
        /// Both this and the raised list are sorted before comparing, so only which events fire
        /// matters, not their order.
        /// </summary>
        private static string[] Expected => Events.Where(e => e.Raised != null).Select(e => e.Raised).OrderBy(e => e).ToArray();

        private async Task Listen(SSESaltListener listener)
        {
            Record(listener);
            await listener.ListenForEvents();
            await StubServer.Eventually(() => _raised.Contains("connected"));
            // Publishing waits for this, so no table event is posted before the listener reads;
            // the probe is posted again on every poll until one comes back.
            await StubServer.Eventually(() =>
            {
                // The stream is open once a probe event comes through it.
                _server.Post("stub/events", "{\"tag\":\"nisysmgmt/status/update/probe\",\"data\":{\"id\":\"probe\",\"data\":{\"data\":{\"cpu\":0}}}}").Wait();
                return _raised.Contains("status probe 0");
            });
        }

        [Fact]
        public async Task StreamListenerRaisesEachEventAndReconnects()
        {
            using var listener = new SSESaltListener(_server.SaltSettings(), new RecordingLogger(), _salt, StubServer.UserServices(), new TestSettings());
            await Listen(listener);
            await PublishAll();

            await StubServer.Eventually(() => Expected.All(_raised.Contains));
            // The connected line and the probe lines are dropped, as the probe may have been
            // raised more than once.
            Assert.Equal(Expected, _raised.Where(r => r != "connected" && r != "status probe 0").OrderBy(r => r));

            // The stub drops the stream; a second connected event shows the listener reconnected
            // by itself.
            await _server.Post("stub/disconnect", "{}");
            await StubServer.Eventually(() => _raised.Count(r => r == "connected") == 2);
            Assert.True(listener.IsConnected);
        }

        [Fact]
        public async Task StreamListenerLogsAReconnectThatFails()
        {
            var logger = new RecordingLogger();
            // The org lookup succeeds for the first connect only, so the reconnect after the
            // forced disconnect fails.
            using var listener = new SSESaltListener(_server.SaltSettings(), logger, _salt, new OrgLookupFailingAfterFirst(), new TestSettings());
            await Listen(listener);

            await _server.Post("stub/disconnect", "{}");

            await StubServer.Eventually(() => logger.Errors.Any(e => e.Contains("no org")));
            // The failure must be logged and leave the listener disconnected.
            Assert.False(listener.IsConnected);
        }

        /// <summary>
        /// The user services, which fail every org lookup after the first.
        /// </summary>
        private class OrgLookupFailingAfterFirst : IUserServicesClient
        {
            private readonly IUserServicesClient _services = StubServer.UserServices();
            private int _lookups;

            /// <summary>
            /// The counter lets the first lookup through and throws on every later one.
            /// </summary>
            public Task<OrgResponse> GetSystemLinkOrgAsync(string apiKey) =>
                ++_lookups == 1 ? _services.GetSystemLinkOrgAsync(apiKey) : throw new InvalidOperationException("no org");

            public Task<ListWorkspacesResponse> ListWorkspacesAsync(string apiKey) => _services.ListWorkspacesAsync(apiKey);

            public Task<SessionKeyResponse> CreateSessionKeyAsync(string apiKey, CreateSessionKeyRequest request) => _services.CreateSessionKeyAsync(apiKey, request);
        }

        [Fact]
        public async Task EventsServiceListenerRaisesAcknowledgesAndKeepsBadEvents()
        {
            var logger = new RecordingLogger();
            var events = new EventsServiceClient(new HttpClient(), logger, _server.Address);
            using var listener = new EventsSaltListener(_salt, events, StubServer.UserServices(), new TestSettings(), logger);
            Record(listener);
            // Handling outlasts the polling interval.
            listener.StatusChanged += (s, e) => Task.Delay(300);
            // Events left on the shared stub by earlier tests are acknowledged first so they are
            // not counted below; Unwrap makes the await cover the acknowledgements, not just the
            // outer continuation.
            await events.RetrieveEvents(Store.Org, "key", 1000).ContinueWith(async read =>
            {
                foreach (var old in read.Result.Events)
                {
                    await events.AcknowledgeEvent(Store.Org, "key", old.Id);
                }
            }).Unwrap();

            await PublishAll();
            // A presence event with no present list, which the listener is expected to fail on.
            await _server.Post("stub/events", $"{{\"tag\":\"salt/presence/present\",\"data\":{{\"orgId\":\"{Store.Org}\"}}}}");
            await listener.ListenForEvents();

            Assert.Contains("connected", _raised);
            await StubServer.Eventually(() => Expected.All(_raised.Contains));
            // The extra wait lets any event handled twice during the slow status handler show up
            // as a duplicate in the exact comparison.
            await Task.Delay(500);
            Assert.Equal(Expected, _raised.Where(r => r != "connected").OrderBy(r => r));
            await StubServer.Eventually(() => !logger.Errors.IsEmpty);
            // Handled events are acknowledged, so only the bad presence event is left, with its
            // data as posted.
            await StubServer.Eventually(() => events.RetrieveEvents(Store.Org, "key", 100).Result.Events.Count() == 1);
            Assert.Equal("{\"orgId\":\"org-1\"}", (await events.RetrieveEvents(Store.Org, "key", 100)).Events.Single().Data);
        }

        [Fact]
        public async Task SemaphoreLetsWaitersThroughInTheirOrder()
        {
            // One slot, taken below, so all five waiters queue up.
            using var semaphore = new SaltApiSemaphore(1);
            var order = new ConcurrentQueue<int>();
            await semaphore.Wait();

            // Waiters are created in order 1 to 5 and each release lets one through, so the
            // recorded order must match.
            var waiters = Enumerable.Range(1, 5).Select(i => semaphore.Wait().ContinueWith(_ => order.Enqueue(i))).ToList();
            for (var i = 0; i < 5; i++)
            {
                await Task.Delay(20);
                semaphore.Release();
            }

            await Task.WhenAll(waiters);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, order);
        }
    }
}
