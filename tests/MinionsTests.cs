/*
 * Runs the minions data store against a real database and checks each area of its behaviour:
 * registration, approval, reported data, status, connection state, metadata, activation, groups,
 * pillar configuration, credential status, health queries and removal. xUnit builds a new instance
 * of the class for each test, so each test gets a new Store and therefore a database of its own.
 * Each test follows the same pattern: seed entries with Store.Minion, call one or more update
 * methods, then read the result back with GetMinion or a query. Handlers attached to MinionUpdated
 * collect notifications, so a test can check which calls raised an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemsManagementService.Infrastructure.Minion;
using Xunit;

namespace Tests
{
    public class MinionsTests
    {
        /// <summary>
        /// This field is initialised once per test instance, so entries added in one test are never
        /// seen by another.
        /// </summary>
        private readonly Store _store = new Store();
        private MinionsDataStore Minions => _store.Minions;

        [Fact]
        public async Task RegistersSystemsAndRefusesDuplicates()
        {
            var updates = new List<MinionUpdatedEventArgs>();
            // The event delegate returns a Task, so the handler returns a completed one.
            // Collecting the args lets the asserts count notifications and check the state each
            // one carried.
            Minions.MinionUpdated += (sender, args) => { updates.Add(args); return Task.CompletedTask; };

            Assert.True(await Minions.AddMinion(Store.Minion("m1")));
            // The second add uses the same id with another workspace and returns false. The
            // asserts below show that the first entry's "ws-1" workspace survived and that the
            // refused add raised no event.
            Assert.False(await Minions.AddMinion(Store.Minion("m1", "ws-other")));

            var stored = await Minions.GetMinion(Store.Org, "m1");
            Assert.Equal("ws-1", stored.Workspace);
            Assert.Equal(MinionState.CONNECTED, stored.Connected.Data.State);
            // A newly added entry starts with an empty status dictionary.
            Assert.Empty(stored.Status.Data);
            Assert.Equal(MinionState.CONNECTED, Assert.Single(updates).NewConnectionState);
        }

        [Fact]
        public async Task ApprovesNewSystemsAndReapprovesOnlyDisconnectedOnes()
        {
            await Minions.AddMinion(Store.Minion("connected"));
            await Minions.AddMinion(Store.Minion("gone", state: MinionState.DISCONNECTED));
            var updates = new List<string>();
            // The handler is attached after the two adds, so it records only the notifications
            // raised by the approval call.
            Minions.MinionUpdated += (sender, args) => { updates.Add(args.MinionId); return Task.CompletedTask; };

            // The three pairs cover three cases: an id that is not stored, a connected id and a
            // disconnected id.
            await Minions.AddMinionsInApprovedState(Store.Org, new[]
            {
                new MinionWorkspacePair("new", "ws-2"), new MinionWorkspacePair("connected", "ws-2"), new MinionWorkspacePair("gone", "ws-2"),
            });

            // The cast selects the overload that takes ids. With null, as here, the result holds
            // all three ids that the asserts read.
            var minions = (await Minions.QueryMinions(Store.Org, (IEnumerable<string>)null)).ToDictionary(m => m.Id);
            Assert.Equal((MinionState.APPROVED, "ws-2"), (minions["new"].Connected.Data.State, minions["new"].Workspace));
            Assert.Equal((MinionState.APPROVED, "ws-2"), (minions["gone"].Connected.Data.State, minions["gone"].Workspace));
            // The connected entry keeps its CONNECTED state and "ws-1" workspace, so approval does
            // not overwrite a connected system.
            Assert.Equal((MinionState.CONNECTED, "ws-1"), (minions["connected"].Connected.Data.State, minions["connected"].Workspace));
            // Only "new" and "gone" raised events, in that order. The connected entry that was
            // left unchanged raised none.
            Assert.Equal(new[] { "new", "gone" }, updates);
        }

        [Fact]
        public async Task RecordsWhatSaltReports()
        {
            await Minions.AddMinion(Store.Minion("m1"));
            // The "localhost", "boottime", "pid" and "network_settings" grains are the ones the
            // getters below read back.
            var grains = new Dictionary<string, object>
            {
                { "localhost", "host-1" }, { "boottime", "2026-01-01" }, { "pid", 42L },
                { "network_settings", new Dictionary<string, object> { { "dhcp", true } } },
            };
            var packages = new Dictionary<string, Dictionary<string, object>> { { "ni.foo", new Dictionary<string, object> { { "version", "10.0" } } } };

            // The arguments after the id are the grains updater, packages, feeds, the sysapi list
            // and the new state. The return value counts the entries changed, which is 1 here.
            var changed = await Minions.UpdateMinionData(Store.Org, "m1", new DictionaryPropertyUpdater(grains, PropertiesUpdateOption.Override),
                packages, new Dictionary<string, object> { { "feed", "uri" } }, new List<object> { "api" }, MinionState.CONNECTED_REFRESH_PENDING);

            Assert.Equal(1, changed);
            var minion = await Minions.GetMinion(Store.Org, "m1");
            // The alias was not set when the entry was added, so it is taken from the "localhost"
            // grain.
            Assert.Equal("host-1", minion.Alias);
            Assert.Equal(MinionState.CONNECTED_REFRESH_PENDING, minion.Connected.Data.State);
            Assert.Equal("10.0", minion.Packages.Data["ni.foo"]["version"]);
            Assert.Equal("uri", minion.Feeds.Data["feed"]);
            Assert.Equal("api", Assert.Single(minion.SysApi.Data));
            Assert.Equal("2026-01-01", await Minions.GetMinionBootTime(Store.Org, "m1"));
            Assert.Equal(42L, await Minions.GetMinionProcessId(Store.Org, "m1"));
            // The grains hold no system image entry, so the supplied default "none" is returned.
            Assert.Equal("none", await Minions.GetSystemImageInstalledTime(Store.Org, "m1", "none"));
            Assert.Equal(true, ((IDictionary<string, object>)await Minions.GetMinionNetworkSettings(Store.Org, "m1"))["dhcp"]);
            // An unknown id throws KeyNotFoundException instead of returning null.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => Minions.GetMinionBootTime(Store.Org, "unknown"));
        }

        [Fact]
        public async Task GrainsUpdateKeepsOtherKeysWhileOverrideReplacesThem()
        {
            var minion = Store.Minion("m1");
            minion.Alias = "named";
            await Minions.AddMinion(minion);
            // The Override writes grains "a" and "localhost" and passes null for the remaining
            // arguments.
            await Minions.UpdateMinionData(Store.Org, "m1", new DictionaryPropertyUpdater(new Dictionary<string, object> { { "a", "1" }, { "localhost", "h" } }, PropertiesUpdateOption.Override), null, null, null, null);

            // UpdateMinionGrains merges: "b" is added beside "a" and "localhost". The alias
            // "named" that was set before the add survives both this call and the "localhost"
            // grain "h".
            await Minions.UpdateMinionGrains(Store.Org, "m1", new Dictionary<string, object> { { "b", "2" } });
            var updated = await Minions.GetMinion(Store.Org, "m1");
            Assert.Equal(new[] { "a", "b", "localhost" }, updated.Grains.Data.Keys.OrderBy(k => k));
            Assert.Equal("named", updated.Alias);

            // A second Override replaces the whole grains dictionary, so "a", "b" and "localhost"
            // are dropped and only "c" is left.
            await Minions.UpdateMinionData(Store.Org, "m1", new DictionaryPropertyUpdater(new Dictionary<string, object> { { "c", "3" } }, PropertiesUpdateOption.Override), null, null, null, null);
            Assert.Equal(new[] { "c" }, (await Minions.GetMinion(Store.Org, "m1")).Grains.Data.Keys);
        }

        [Fact]
        public async Task StatusAndPresenceAreRecorded()
        {
            await Minions.AddMinion(Store.Minion("m1"));
            // The stamp is one second later than the timestamps Store.Minion set when the entry
            // was created.
            var stamp = DateTime.Now.AddSeconds(1);

            Assert.Equal(1, await Minions.UpdateMinionStatus(Store.Org, "m1", new Dictionary<string, object> { { "cpu", 5L } }));
            await Minions.UpdateMinionPresentTimestamp(Store.Org, new[] { "m1" }, stamp);

            var minion = await Minions.GetMinion(Store.Org, "m1");
            Assert.Equal(5L, minion.Status.Data["cpu"]);
            // The stored timestamp keeps only millisecond precision, as BSON dates do, so the
            // expected value is truncated to match.
            Assert.Equal(stamp.Truncate(TimeSpan.FromMilliseconds(1)), minion.Connected.LastPresentTimestamp);
        }

        [Fact]
        public async Task ConnectionStateChangesOnlyForANewerTimestamp()
        {
            await Minions.AddMinion(Store.Minion("m1"));

            // This timestamp is five minutes older than the stored connection timestamp, so
            // nothing changes and 0 is returned.
            Assert.Equal(0, await Minions.UpdateMinionConnectionState(Store.Org, "m1", MinionState.DISCONNECTED, DateTime.Now.AddMinutes(-5), false));
            // A timestamp one second ahead is newer, so the state changes and 1 is returned.
            Assert.Equal(1, await Minions.UpdateMinionConnectionState(Store.Org, "m1", MinionState.DISCONNECTED, DateTime.Now.AddSeconds(1), true));

            Assert.Equal(MinionState.DISCONNECTED, (await Minions.GetMinion(Store.Org, "m1")).Connected.Data.State);
        }

        [Fact]
        public async Task EditsMetadataActivationGroupsAndPillar()
        {
            await Minions.AddMinion(Store.Minion("m1"));
            await Minions.AddMinion(Store.Minion("m2"));

            // The single-id overload returns a bool. Its arguments are keywords, properties, alias
            // and workspace.
            Assert.True(await Minions.UpdateMinionsMetadata(Store.Org, "m1", new[] { "k" }, new Dictionary<string, string> { { "p", "v" } }, "alias", "ws-9"));
            // The multi-id overload returns the ids it updated. The assert on the next lines shows
            // that null keywords, properties and alias left m1's earlier values in place, while
            // the workspace became "ws-8".
            Assert.Equal(new[] { "m1", "m2" }, await Minions.UpdateMinionsMetadata(Store.Org, new[] { "m1", "m2" }, null, null, null, "ws-8"));
            var m1 = await Minions.GetMinion(Store.Org, "m1");
            Assert.Equal(("alias", "ws-8", "k", "v"), (m1.Alias, m1.Workspace, m1.Keywords.Data.Single(), m1.Properties.Data["p"]));

            await Minions.UpdateMinionActivation(Store.Org, new[] { "m1" }, true, "licence", "1.0");
            Assert.Equal("m1", (await Minions.GetActivatedMinionsFromList(Store.Org, new[] { "m1", "m2" })).Single().MinionId);

            // m2 joins "g1" and then "g2". Removing it from "g2" leaves "g1", so groups accumulate
            // rather than replace each other.
            await Minions.UpdateMinionGroup(Store.Org, "m1", "g1");
            await Minions.UpdateMinionGroup(Store.Org, "m2", "g1");
            await Minions.UpdateMinionGroup(Store.Org, "m2", "g2");
            await Minions.RemoveMinionFromGroup(Store.Org, "m2", "g2");
            Assert.Equal(new[] { "g1" }, (await Minions.GetMinion(Store.Org, "m2")).Groups.Data);
            // Removes "g1" from every entry that holds it, m1 included.
            await Minions.RemoveAllMinionsFromGroup(Store.Org, "g1");
            Assert.Empty((await Minions.GetMinion(Store.Org, "m1")).Groups.Data);

            var pillar = new PillarConfigurationEntry(new Uri("https://server/"), true, "cert", "ws-8");
            // The pillar entry round-trips: every field that is read back equals the one saved.
            await Minions.SavePillarConfiguration(Store.Org, "m1", pillar);
            var read = await Minions.GetPillarConfiguration(Store.Org, "m1");
            Assert.Equal((pillar.ServerUri, true, "cert", "ws-8"), (read.ServerUri, read.UriIsOverridden, read.ServerCertificate, read.MinionWorkspace));
        }

        [Fact]
        public async Task HttpCredentialsStatusChangesWhenNewOrStale()
        {
            await Minions.AddMinion(Store.Minion("m1"));

            // The call returns true when the status changes and false when the same value is set
            // again.
            Assert.True(await Minions.UpdateHttpCredentialsStatus(Store.Org, "m1", HttpCredentialsStatus.Generating));
            Assert.False(await Minions.UpdateHttpCredentialsStatus(Store.Org, "m1", HttpCredentialsStatus.Generating));
            Assert.True(await Minions.UpdateHttpCredentialsStatus(Store.Org, "m1", HttpCredentialsStatus.NotGenerating));
            Assert.Equal(HttpCredentialsStatus.NotGenerating, (await Minions.GetMinion(Store.Org, "m1")).Internals.HttpCredentialsStatus);
        }

        [Fact]
        public async Task ReportsConnectionHealth()
        {
            await Minions.AddMinion(Store.Minion("healthy"));
            var stale = Store.Minion("stale");
            // The entry is still CONNECTED, but it was last seen ten minutes ago.
            stale.Connected.LastPresentTimestamp = DateTime.Now.AddMinutes(-10);
            await Minions.AddMinion(stale);
            await Minions.AddMinion(Store.Minion("off", state: MinionState.DISCONNECTED));
            var all = new[] { "healthy", "stale", "off" };

            // Health is judged against the given current time, so "stale" and the disconnected
            // "off" are both left out.
            Assert.Equal(new[] { "healthy" }, await Minions.GetMinionIdsWithHealthyConnectionInList(Store.Org, all, DateTime.Now));
            // The connection state alone decides this one, so "stale" counts as connected here.
            Assert.Equal(new[] { "healthy", "stale" }, await Minions.GetConnectedMinionsIdsInList(Store.Org, all));
            // Returns the connected ids that are absent from the given list.
            Assert.Equal(new[] { "stale" }, await Minions.GetConnectedMinionsIdsNotInList(Store.Org, new[] { "healthy" }));
            Assert.Equal(2, (await Minions.GetAllConnectedMinions()).Count());
            // Only the connected but stale entry is reported as unhealthy. The disconnected "off"
            // is not.
            Assert.Equal(new MinionOrgPair("stale", Store.Org), Assert.Single(await Minions.GetUnhealthyMinions()));
        }

        [Fact]
        public async Task RemovesSystems()
        {
            await Minions.AddMinion(Store.Minion("m1"));
            await Minions.AddMinion(Store.Minion("m2"));

            // Only "m1" is removed, and "m2" stays.
            await Minions.RemoveMinions(Store.Org, new[] { "m1" });

            Assert.Equal(new[] { "m2" }, await Minions.GetAllMinionsIds(Store.Org));
        }
    }
}
