/*
 * Checks the groups store end to end: each entry inserts once, reads back by org and id, lists
 * only within its own org, and removal reports the ids it could not find.
 */
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.SystemsManagementService.Infrastructure.Groups;
using Xunit;

namespace Tests
{
    public class GroupsTests
    {
        [Fact]
        public async Task InsertsGetsListsAndRemovesGroups()
        {
            var groups = new Store().Groups;
            var group = new GroupEntry(Store.Org, "lab");

            Assert.True(await groups.InsertGroup(group));
            // Reinserting the same entry is expected to report false rather than add a copy.
            Assert.False(await groups.InsertGroup(group));
            await groups.InsertGroup(new GroupEntry("org-2", "other"));

            Assert.Equal("lab", (await groups.GetGroup(Store.Org, group.Id)).Name);
            Assert.Single(await groups.GetAllGroups(Store.Org));
            Assert.Equal(new[] { "missing" }, (await groups.RemoveGroups(Store.Org, new[] { group.Id, "missing" })).ToList());
            Assert.Empty(await groups.GetAllGroups(Store.Org));
        }
    }
}
