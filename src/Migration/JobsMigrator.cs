/*
 * Copies job records from one Mongo data context to another and cleans up job records in place.
 * RunMigrationZero empties the target collection, deletes set-password jobs from the source, then
 * copies the rest page by page, converting each entry with ToJobEntryV1. RunMigrationOne works on
 * a single context and removes incomplete jobs.
 */
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Providers.Mongo;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;
using V0 = NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Migration
{
    internal static class JobsMigrator
    {
        /// <summary>
        /// Page size for the copy loop; each Get and Insert in RunMigrationZero handles at most
        /// this many entries.
        /// </summary>
        private const int MaximumTakeWhenMigrate = 1000;

        public static async Task RunMigrationZero(MongoDataContext contextV0, MongoDataContext contextV1, string collectionName)
        {
            var providerV0 = new MongoDataProvider<V0.JobEntry>(contextV0, collectionName, new V0.JobsBsonDataModelRegistrar());
            var providerV1 = new MongoDataProvider<JobEntry>(contextV1, collectionName, new JobsBsonDataModelRegistrar());

            // Clearing the target first means a rerun starts from an empty collection instead of
            // adding the same jobs a second time.
            await providerV1.Delete(cond => true);

            // Functions and Config.Fun may each hold a single string or a list of strings, so both
            // shapes are checked. The match is deleted from the source collection before counting,
            // so these jobs are never copied.
            await providerV0.Delete(item =>
                (item.Functions as string != null && item.Functions as string == JobMetadataConstants.SetPasswordFunctionName) ||
                (item.Functions as List<string> != null && (item.Functions as List<string>).Contains(JobMetadataConstants.SetPasswordFunctionName)) ||
                (item.Config != null &&
                    ((item.Config.Fun as string != null && item.Config.Fun as string == JobMetadataConstants.SetPasswordFunctionName) ||
                     (item.Config.Fun as List<string> != null && (item.Config.Fun as List<string>).Contains(JobMetadataConstants.SetPasswordFunctionName)))));

            var documentsCount = await providerV0.CountAll();
            // The pages start at 0, 1000, 2000 and so on while skip is at most the count; for 2500
            // documents this gives three pages.
            for (int skip = 0; skip <= documentsCount; skip += MaximumTakeWhenMigrate)
            {
                var jobsV0 = await providerV0.Get(cond => true, new PaginationQuery(skip, MaximumTakeWhenMigrate));
                await providerV1.Insert(jobsV0.Select(j => j.ToJobEntryV1()));
            }
        }

        public static async Task RunMigrationOne(MongoDataContext dbContext, string collectionName)
        {
            var providerV1 = new MongoDataProvider<JobEntry>(dbContext, collectionName, new JobsBsonDataModelRegistrar());

            // Housekeeping to clean up corrupted jobs to ensure clean upgrade since old jobs are transient
            await providerV1.Delete(job => job.Config == null || job.Config.Fun == null || job.Metadata == null);
        }
    }
}
