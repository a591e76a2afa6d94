/*
 * Copies group records from one Mongo data context to another, converting each V0 entry to the
 * current type, and back-fills the organization of groups that lack one. RunMigrationZero empties
 * the target collection and then copies the source page by page through ToGroupEntryV1. Converted
 * entries are created with no org, and these are the records that RunMigrationThree later matches
 * and sets to the server's org id.
 */
using NationalInstruments.SystemsManagementService.Infrastructure.Auth;
using NationalInstruments.SystemsManagementService.Infrastructure.Groups;
using System;
using System.Linq;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Migration
{
    internal static class GroupsMigrator
    {
        private const int MaximumTakeWhenMigrate = 1000;

        public static async Task RunMigrationZero(MongoDataContext contextV0, MongoDataContext contextV1, string collectionName)
        {
            var providerV0 = new MongoDataProvider<Groups.V0.GroupEntry>(contextV0, collectionName, new Groups.V0.GroupsBsonDataModelRegistrar());
            var providerV1 = new MongoDataProvider<GroupEntry>(contextV1, collectionName, new GroupsBsonDataModelRegistrar());

            // Clearing the target first means a repeated run replaces the earlier copy instead of
            // adding duplicates.
            await providerV1.Delete(cond => true).ConfigureAwait(false);
            var count = await providerV0.CountAll().ConfigureAwait(false);
            // Pages start at 0, 1000, 2000 and so on while the start is at most the count. For
            // example, a count of 2500 reads three pages, and a count of 0 still requests one page
            // at 0.
            for (var startPosition = 0; startPosition <= count; startPosition += MaximumTakeWhenMigrate)
            {
                var data = await providerV0.Get(cond => true, new PaginationQuery(startPosition, MaximumTakeWhenMigrate)).ConfigureAwait(false);

                await providerV1.Insert(data.Select(g => g.ToGroupEntryV1())).ConfigureAwait(false);
            }
        }

        public static async Task RunMigrationThree(MongoDataContext dbContext, string collectionName, IUserServicesFacadeWrapper userServicesFacadeWrapper)
        {
            var defaultOrgId = await userServicesFacadeWrapper.GetSystemLinkServerOrgId().ConfigureAwait(false);
            var provider = new MongoDataProvider<GroupEntry>(dbContext, collectionName, new GroupsBsonDataModelRegistrar());

            // Only entries whose OrgId is null are changed, so groups that already have an org
            // keep it when this runs again.
            await provider.Update(m => m.OrgId == null, new Changes<GroupEntry>().Add(m => m.OrgId, defaultOrgId));
        }
    }
}
