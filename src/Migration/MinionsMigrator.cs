/*
 * Moves stored minion records through a numbered series of schema steps, each a static async
 * method that works on MongoDB collections through MongoDataProvider. Steps zero and one read from
 * an older context with the V0 registrars and write to the current one. Most other steps issue a
 * single bulk update that fills a field only where it is null. Steps one, five and eight read
 * records first and then update them one by one. Step five looks up group names by the Ids held in
 * minion group lists, which are the Ids step one writes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using NationalInstruments.SystemsManagementService.Infrastructure.Groups;
using NationalInstruments.SystemsManagementService.Infrastructure.Minion;
using MinionEntryV0 = NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0.MinionEntry;
using MinionsBsonDataModelRegistrarV0 = NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0.MinionsBsonDataModelRegistrar;
using GroupEntryV0 = NationalInstruments.SystemsManagementService.Infrastructure.Groups.V0.GroupEntry;
using GroupsBsonDataModelRegistrarV0 = NationalInstruments.SystemsManagementService.Infrastructure.Groups.V0.GroupsBsonDataModelRegistrar;
using MinionEntry = NationalInstruments.SystemsManagementService.Infrastructure.Minion.MinionEntry;
using System;
using MinionsBsonDataModelRegistrar = NationalInstruments.SystemsManagementService.Infrastructure.Minion.MinionsBsonDataModelRegistrar;
using NationalInstruments.SystemsManagementService.Infrastructure.Auth;
using GroupsBsonDataModelRegistrar = NationalInstruments.SystemsManagementService.Infrastructure.Groups.GroupsBsonDataModelRegistrar;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Migration
{
    internal static class MinionsMigrator
    {
        /// <summary>
        /// Page size used by RunMigrationZero when copying minions from the old context.
        /// </summary>
        private const int MaximumTakeWhenMigrate = 1000;

        /// <summary>
        /// Empties the target collection, then copies all V0 minions page by page. The loop runs
        /// while i &lt;= count: with 2500 records, pages start at 0, 1000 and 2000; with exactly
        /// 2000, a last pass starts at 2000 and reads an empty page.
        /// </summary>
        public static async Task RunMigrationZero(MongoDataContext contextV0, MongoDataContext contextV1, string collectionName)
        {
            var providerV0 = new MongoDataProvider<MinionEntryV0>(contextV0, collectionName, new MinionsBsonDataModelRegistrarV0());
            var providerV1 = new MongoDataProvider<MinionEntry>(contextV1, collectionName, new MinionsBsonDataModelRegistrar());

            // Minions didn't have any field in version 0 so there is nothing to migrate but making sure migrate will not run 2 times we will clean all data
            await providerV1.Delete(cond => true);

            var count = await providerV0.CountAll();
            for (var i = 0; i <= count; i += MaximumTakeWhenMigrate)
            {
                var data = await providerV0.Get(cond => true, pagination: new PaginationQuery(skip: i, take: MaximumTakeWhenMigrate));

                // Each V0 entry is converted by ToMinionEntryV1 before the page is inserted.
                await providerV1.Insert(data.Select(m => m.ToMinionEntryV1()));
            }
        }

        /// <summary>
        /// Rewrites group references in minions from the old group key (Gid) to the current group
        /// Id, pairing V0 and V1 groups that share the same Id.
        /// </summary>
        public static async Task RunMigrationOne(MongoDataContext contextV0, MongoDataContext contextV1,
            string groupsCollectionName, string minionsCollectionName)
        {
            var groupProviderV0 = new MongoDataProvider<GroupEntryV0>(contextV0, groupsCollectionName, new GroupsBsonDataModelRegistrarV0());
            var groupsV0 = await groupProviderV0.GetAll();
            // No V0 groups means no old Gids can appear in minions, so nothing is changed.
            if (!groupsV0.Any())
            {
                return;
            }

            var groupProviderV1 = new MongoDataProvider<GroupEntry>(contextV1, groupsCollectionName, new GroupsBsonDataModelRegistrar());
            var groupsV1 = await groupProviderV1.GetAll();

            // V0 groups exist but no V1 groups do, so old references cannot be mapped; every
            // minion with a non-empty group list has it reset to empty.
            if (!groupsV1.Any())
            {
                var provider = new MongoDataProvider<MinionEntry>(contextV1, minionsCollectionName,
                    new MinionsBsonDataModelRegistrar());
                await provider.Update(m => m.Groups.Data.Any(), new Changes<MinionEntry>().Add(m => m.Groups.Data, new List<string>()));
                return;
            }

            var minionProvider =
                new MongoDataProvider<MinionEntry>(contextV1, minionsCollectionName, new MinionsBsonDataModelRegistrar());

            foreach (var group in groupsV1)
            {
                // Example: V0 group with Id "a" and Gid "g1" turns a minion list ["g1", "x"] into
                // ["a", "x"]. Groups with no V0 match or an empty Gid are skipped.
                var oldGroupId = groupsV0.FirstOrDefault(g => g.Id == group.Id)?.Gid;
                if (oldGroupId != null && !string.IsNullOrEmpty(oldGroupId))
                {
                    // In every minion whose group list holds the old Gid, that entry is replaced with
                    // the new group Id, so the minion's other groups are kept.
                    foreach (var minion in await minionProvider.Get(m => m.Groups.Data.Contains(oldGroupId)))
                    {
                        // Get runs again for each group, so a minion holding two old Gids is
                        // reread after the first rewrite and keeps it when the second is applied.
                        await minionProvider.Update(m => m.Id == minion.Id,
                            new Changes<MinionEntry>().Add(m => m.Groups.Data, minion.Groups.Data.Select(id => id == oldGroupId ? group.Id : id).ToList()));
                    }
                }
            }
        }

        /// <summary>
        /// Gives minions without a workspace the global default; the null filter leaves already set
        /// values alone, so a rerun changes nothing.
        /// </summary>
        public static async Task RunMigrationTwo(MongoDataContext dbContext, string minionsCollectionName, IUserServicesFacadeWrapper userServicesFacadeWrapper)
        {
            var defaultWorkspace = await userServicesFacadeWrapper.GetGlobalDefaultWorkspaceIdForMigration();
            var provider = new MongoDataProvider<MinionEntry>(dbContext, minionsCollectionName, new MinionsBsonDataModelRegistrar());
            await provider.Update(m => m.Workspace == null, new Changes<MinionEntry>().Add(m => m.Workspace, defaultWorkspace));
        }

        /// <summary>
        /// Same pattern as step two for the organization Id, using the server org Id.
        /// </summary>
        public static async Task RunMigrationThree(MongoDataContext dbContext, string minionsCollectionName, string groupsCollectionName, IUserServicesFacadeWrapper userServicesFacadeWrapper)
        {
            var defaultOrgId = await userServicesFacadeWrapper.GetSystemLinkServerOrgId();
            var provider = new MongoDataProvider<MinionEntry>(dbContext, minionsCollectionName, new MinionsBsonDataModelRegistrar());
            await provider.Update(m => m.OrgId == null, new Changes<MinionEntry>().Add(m => m.OrgId, defaultOrgId));
        }

        public static async Task RunMigrationFour(MongoDataContext dbContext, string minionsCollectionName)
        {
            var provider = new MongoDataProvider<MinionEntry>(dbContext, minionsCollectionName, new MinionsBsonDataModelRegistrar());
            // For minions lacking an Id, the value is the Mongo id property name prefixed with
            // "$", the MongoDB form that refers to another field's value rather than a literal
            // string.
            await provider.AddField(m => m.Id == null, MinionMetadataConstants.MinionIdMinionProperty, "$" + MinionMetadataConstants.MongoIdMinionProperty);
        }

        public static async Task RunMigrationFive(MongoDataContext dbContext, string minionsCollectionName, string groupsCollectionName)
        {
            // Property key under which the minion's group name is written.
            const string legacyGroupPropertyKey = "Group";

            var provider = new MongoDataProvider<MinionEntry>(dbContext, minionsCollectionName, new MinionsBsonDataModelRegistrar());
            var minions = await provider.GetAll();

            var groupsProvider = new MongoDataProvider<GroupEntry>(dbContext, groupsCollectionName, new GroupsBsonDataModelRegistrar());
            var groups = await groupsProvider.GetAll();

            // Minions with no groups are skipped; each other minion gets its own update.
            foreach (var minion in minions)
            {
                if (IsMinionPartOfGroups(minion))
                {
                    await AddLegacyGroupPropertyToMinion(legacyGroupPropertyKey, provider, groups, minion);
                }
            }
        }

        /// <summary>
        /// Only the first entry of the group list is used; if no group has that Id, or its name is
        /// empty, the minion is left unchanged.
        /// </summary>
        private static async Task AddLegacyGroupPropertyToMinion(
            string legacyGroupPropertyKey,
            MongoDataProvider<MinionEntry> provider,
            IEnumerable<GroupEntry> groups,
            MinionEntry minion)
        {
            var groupId = minion.Groups.Data.First();
            var groupName = groups.FirstOrDefault(group => group.Id == groupId)?.Name;
            if (!string.IsNullOrEmpty(groupName))
            {
                var changes = GetMinionPropertiesChanges(legacyGroupPropertyKey, minion, groupName);
                await provider.Update(m => m.Id == minion.Id, changes);
            }
        }

        private static bool IsMinionPartOfGroups(MinionEntry minion)
        {
            // Null Groups or Data yield a null count, and null > 0 is false.
            return minion.Groups?.Data?.Count > 0;
        }

        /// <summary>
        /// Builds a change that writes back the whole Properties object. An existing value under
        /// the key is kept, so a rerun does not overwrite it.
        /// </summary>
        private static Changes<MinionEntry> GetMinionPropertiesChanges(string legacyGroupPropertyKey, MinionEntry minion, string groupName)
        {
            var properties = minion.Properties;
            if (properties == null || properties.Data == null)
            {
                // No properties yet: a new dictionary holding only the group name, stamped with
                // the current local time.
                properties = new MinionProperties()
                {
                    Data = new Dictionary<string, string>
                    {
                        {legacyGroupPropertyKey, groupName}
                    },
                    LastUpdatedTimestamp = DateTime.Now
                };
            }
            else if (!properties.Data.ContainsKey(legacyGroupPropertyKey))
            {
                // The existing dictionary is extended in place and its timestamp is left as it
                // was.
                properties.Data.Add(legacyGroupPropertyKey, groupName);
            }

            return new Changes<MinionEntry>().Add(m => m.Properties, properties);
        }

        /// <summary>
        /// Gives minions without internal properties a default MinionInternalProperties object.
        /// </summary>
        public static async Task RunMigrationSix(MongoDataContext dbContext, string minionsCollectionName)
        {
            var provider = new MongoDataProvider<MinionEntry>(dbContext, minionsCollectionName, new MinionsBsonDataModelRegistrar());
            await provider.Update(m => m.Internals == null,
                new Changes<MinionEntry>().Add(m => m.Internals, new MinionInternalProperties()));
        }

        /// <summary>
        /// Resets the last present timestamp of every minion to DateTime.MinValue, with no filter,
        /// so a rerun overwrites later values.
        /// </summary>
        public static async Task RunMigrationSeven(MongoDataContext dbContext, string minionsCollectionName)
        {
            var provider = new MongoDataProvider<MinionEntry>(dbContext, minionsCollectionName, new MinionsBsonDataModelRegistrar());

            await provider.Update(m => true,
                new Changes<MinionEntry>().Add(m => m.Connected.LastPresentTimestamp, DateTime.MinValue));
        }

        public static async Task RunMigrationEight(MongoDataContext dbContext, string minionsCollectionName)
        {
            var provider = new MongoDataProvider<MinionEntry>(dbContext, minionsCollectionName, new MinionsBsonDataModelRegistrar());

            // The projection reads only the Id and package data of each minion.
            var minions = await provider.Get(minion => true, minion => new MinionPackagesEntry()
            {
                Id = minion.Id,
                Packages = minion.Packages.Data
            });

            foreach (var minion in minions)
            {
                await AddPackageVersionGroupsForMinion(provider, minion);
            }
        }

        /// <summary>
        /// Adds a package version dictionary built from the minion's package data, stamped with the
        /// current time. The filter also requires Packages to be non-null, so minions without
        /// package data are not updated.
        /// </summary>
        private static async Task AddPackageVersionGroupsForMinion(MongoDataProvider<MinionEntry> provider,
            MinionPackagesEntry minionPackages)
        {
            var changes = new Changes<MinionEntry>();
            changes.Add(minion => minion.Packages.PackageVersions, MinionPackagesDataPropertyHelpers.BuildPackageVersionsDictionary(minionPackages.Packages));
            changes.Add(minion => minion.Packages.LastUpdatedTimestamp, DateTime.Now);

            await provider.Update(m => m.Id == minionPackages.Id && m.Packages != null, changes);
        }
    }
}
