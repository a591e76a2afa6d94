/*
 * Checks policy-filtered queries. Each query receives the org, the caller's AuthPolicy list and a
 * Query whose filter, projection, ordering and paging are strings, and it returns only the systems
 * and members those policies allow. AddSystems seeds m1 and m2 in "ws-1" and m3 in "ws-2", each
 * with an "os" grain and a version of package "ni-foo". It can append further systems for version
 * comparisons.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Errors;
using NationalInstruments.SystemsManagementService.Infrastructure.Minion;
using NationalInstruments.SystemsManagementService.Infrastructure.Model;
using Xunit;

namespace Tests
{
    public class QueryTests
    {
        /// <summary>
        /// A new Store per test gives each test a database of its own.
        /// </summary>
        private readonly Store _store = new Store();
        private MinionsDataStore Minions => _store.Minions;

        /// <summary>
        /// Metadata of every system in ws-1, grains of m1 only.
        /// </summary>
        private static readonly AuthPolicy[] Policies =
        {
            new AuthPolicy(new[]
            {
                new AuthStatement(new[] { "system:ReadMetadata" }, new[] { "*" }, "ws-1"),
                new AuthStatement(new[] { "system:ReadGrains" }, new[] { "m1" }, "*"),
            }),
        };

        /// <summary>
        /// Each tuple holds an id, a workspace and a package version. Extra tuples are added after
        /// the three defaults.
        /// </summary>
        private async Task AddSystems(params (string, string, string)[] more)
        {
            foreach (var (id, workspace, version) in new[] { ("m1", "ws-1", "10.0"), ("m2", "ws-1", "9.1"), ("m3", "ws-2", "11.0") }.Concat(more))
            {
                await Minions.AddMinion(Store.Minion(id, workspace));
                // The Update option merges the "os" grain. Feeds, sysapi and state are passed as
                // null.
                await Minions.UpdateMinionData(Store.Org, id,
                    new DictionaryPropertyUpdater(new Dictionary<string, object> { { "os", "linux" } }, PropertiesUpdateOption.Update),
                    new Dictionary<string, Dictionary<string, object>> { { "ni-foo", new Dictionary<string, object> { { "version", version } } } },
                    null, null, null);
            }
        }

        [Fact]
        public async Task QueriesOnlyTheSystemsAndMembersTheCallerMayRead()
        {
            await AddSystems();

            // Under Policies only the ws-1 systems m1 and m2 are readable, and "Id desc" puts m2
            // first. The results are read as dynamic because members the caller may not read come
            // back as null.
            var result = (await Minions.QueryMinions(Store.Org, Policies, new Query { OrderBy = "Id desc" })).Cast<dynamic>().ToList();

            Assert.Equal(new[] { "m2", "m1" }, result.Select(r => (string)r.Id));
            Assert.Equal("linux", result[1].Grains.Data["os"]);
            // Here result[0] is m2. Grains are readable only for m1, and no statement grants
            // packages, so both are null. The internal __id__ member is not returned either.
            Assert.Null(result[0].Grains);
            Assert.Null(result[0].Packages);
            Assert.Null(result[0].__id__);
        }

        [Fact]
        public async Task FiltersProjectsAndPages()
        {
            await AddSystems();

            // The filter keeps m1 and m2. Ordering by Id, skipping 1 and taking 1 leaves m2, and
            // the "Id" projection yields the bare id string.
            var single = await Minions.QueryMinions(Store.Org, Policies, new Query { Filter = "Workspace == \"ws-1\"", Projection = "Id", OrderBy = "Id", Skip = 1, Take = 1 });
            Assert.Equal(new object[] { "m2" }, single);

            // Only m1 matches, because m1 is the only system whose grains the policies let the
            // caller read.
            var grains = (await Minions.QueryMinions(Store.Org, Policies, new Query { Filter = "Grains.Data.Keys.Contains(\"os\") && Grains.Data[\"os\"] == \"linux\"", Projection = "new(Id, Alias)" })).Cast<dynamic>();
            Assert.Equal(new[] { "m1" }, grains.Select(r => (string)r.Id));
        }

        [Fact]
        public async Task ComparesPackageVersionsByVersionGroups()
        {
            await AddSystems(("m4", "ws-1", "12"), ("m5", "ws-1", "9.20261214003520"));
            // The "system:*" wildcard grants every action, including reading packages, on every
            // system in every workspace.
            var allPackages = new[] { new AuthPolicy(new[] { new AuthStatement(new[] { "system:*" }, new[] { "*" }, "*") }) };

            // Versions are compared numerically, one dot-separated group at a time. Compared as
            // text, "9.20261214003520" would sort after "10.0", yet m5 is counted as older because
            // 9 < 10. "11.0" and "12" are newer, and m1's "10.0" is equal, so it appears in >= and
            // <= but not in <.
            var newer = await Minions.QueryMinions(Store.Org, allPackages, new Query { Filter = "string(Packages.Data[\"ni-foo\"][\"version\"]) >= \"10.0\"", Projection = "Id", OrderBy = "Id" });
            var older = await Minions.QueryMinions(Store.Org, allPackages, new Query { Filter = "string(Packages.Data[\"ni-foo\"][\"version\"]) < \"10.0\"", Projection = "Id", OrderBy = "Id" });
            var notNewer = await Minions.QueryMinions(Store.Org, allPackages, new Query { Filter = "string(Packages.Data[\"ni-foo\"][\"version\"]) <= \"10.0\"", Projection = "Id", OrderBy = "Id" });

            Assert.Equal(new object[] { "m1", "m3", "m4" }, newer);
            Assert.Equal(new object[] { "m2", "m5" }, older);
            Assert.Equal(new object[] { "m1", "m2", "m5" }, notNewer);
        }

        [Fact]
        public async Task PackageFilterNeedsReadPackages()
        {
            await AddSystems();

            // The filter touches Packages, which Policies does not let the caller read, so no
            // system matches and no error is raised.
            var result = await Minions.QueryMinions(Store.Org, Policies, new Query { Filter = "string(Packages.Data[\"ni-foo\"][\"version\"]) >= \"2.0\"", Projection = "Id" });

            Assert.Empty(result);
        }

        [Fact]
        public async Task RefusesACallerWithoutReadActions()
        {
            var policies = new[] { new AuthPolicy(new[] { new AuthStatement(new[] { "system:Update" }, new[] { "*" }, "*") }) };

            // A caller holding only the Update action gets an AuthorizationException instead of an
            // empty result.
            await Assert.ThrowsAsync<AuthorizationException>(() => Minions.QueryMinions(Store.Org, policies, new Query()));
        }

        [Fact]
        public async Task GetsAndCountsTheSystemsWhoseMetadataMayBeRead()
        {
            await AddSystems();
            // The timestamp is one second ahead so that it is newer than the stored one and the
            // state change is applied.
            await Minions.UpdateMinionConnectionState(Store.Org, "m2", MinionState.DISCONNECTED, System.DateTime.Now.AddSeconds(1), true);

            // m3 is in "ws-2", where Policies grants no metadata reads, so only m1 and m2 come
            // back.
            Assert.Equal(new[] { "m1", "m2" }, (await Minions.GetMinions(Store.Org, Policies, null)).Select(m => m.Id).OrderBy(id => id));
            Assert.Equal(new[] { "m2" }, (await Minions.GetMinions(Store.Org, Policies, "Connected.Data.State == \"DISCONNECTED\"")).Select(m => m.Id));
            Assert.Equal(1, await Minions.GetConnectedMinionsCount(Store.Org, Policies));
            Assert.Equal(1, await Minions.GetDisconnectedMinionsCount(Store.Org, Policies));
            // Of m1 and m3, only m1 is readable, so the count is 1.
            Assert.Equal(1, await Minions.GetMinionsCountWithId(Store.Org, Policies, new[] { "m1", "m3" }));
        }

        [Fact]
        public async Task ReadsIdsWorkspacesAndOrgs()
        {
            await AddSystems();

            // These calls take no policies, so m3 in "ws-2" is included.
            Assert.Equal(new[] { "m1", "m2", "m3" }, await Minions.GetAllMinionsIds(Store.Org));
            Assert.Equal("ws-2", (await Minions.GetWorkspaceForMinions(Store.Org, new[] { "m3" })).Single().Workspace);
            Assert.Equal("ws-1", (await Minions.GetMinionsResourceIds(Store.Org, new[] { "m1" })).Single().Workspace);
            Assert.Equal(3, (await Minions.GetAllMinionsIdsAndOrgs()).Count(pair => pair.OrgId == Store.Org));
            Assert.Equal(new[] { "m3" }, (await Minions.QueryMinions(Store.Org, new[] { "m3" })).Select(m => m.Id));
        }
    }
}
