using NationalInstruments.SystemsManagementService.Infrastructure.Groups;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Migration
{
    /// <summary>
    /// Provides simple extension methods for converting data between versions
    /// </summary>
    public static class GroupEntryMigrationExtensions
    {
        /// <summary>
        /// Extension method to upgrade the DTO to the latest type
        /// </summary>
        /// <param name="group">The old V0 DTO</param>
        /// <returns>The V1 DTO</returns>
        public static GroupEntry ToGroupEntryV1(this Groups.V0.GroupEntry group)
        {
            // Only the name, id and last-updated timestamp carry over; the org stays unset until
            // the migration assigns the server's org.
            return new GroupEntry(null, group.Name)
            {
                Id = group.Id,
                LastUpdatedTimestamp = group.LastUpdatedTimestamp
            };
        }
    }
}
