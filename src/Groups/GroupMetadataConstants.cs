namespace NationalInstruments.SystemsManagementService.Infrastructure.Groups
{
    // Group Metadata with Special Meaning to the Service.
    internal class GroupMetadataConstants
    {
        // The group metadata entry storing the last updated timestamp for the group.
        internal const string LastUpdatedTimestampKey = "last_updated_timestamp";

        /// <summary>
        /// Metadata key for the group's name.
        /// </summary>
        internal const string Name = "name";
    }
}
