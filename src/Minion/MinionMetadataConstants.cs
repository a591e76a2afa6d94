/*
 * String keys for minion data: top-level property names, keys inside a minion's grains, timestamp,
 * state and activation field names, and dotted paths to cached property data. Keeping every
 * literal in one static class lets callers share the same names, so a rename here changes them
 * everywhere the constants are used.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Holds constants related to the minion metadata system.
    /// </summary>
    public static class MinionMetadataConstants
    {
        /// <summary>
        /// Each cache key is its property name, a dot, then the DataKey value. For example, "feeds"
        /// plus "." plus "data" gives "feeds.data". Changing a property name or DataKey without
        /// updating the matching cache key here breaks that pairing.
        /// </summary>
        public const string FeedsMinionCache = "feeds.data";
        public const string GrainsMinionCache = "grains.data";
        public const string StatusMinionCache = "status.data";
        public const string PackagesMinionCache = "packages.data";
        public const string SysapiMinionCache = "sysapi.data";
        public const string FeedsMinionProperty = "feeds";
        public const string GrainsMinionProperty = "grains";
        public const string StatusMinionProperty = "status";
        public const string PackagesMinionProperty = "packages";
        public const string PackageVersionsMinionProperty = "packageVersions";
        public const string SysapiMinionProperty = "sysapi";
        public const string ConnectionInfoMinionProperty = "connected";
        public const string MinionBootTimeGrainKey = "boottime";
        public const string MinionProcessIdGrainKey = "pid";
        public const string MinionSystemImageInstalledTimeGrainKey = "nilrt_system_image_installed_time";
        public const string BlackoutGrainKey = "minion_blackout";
        public const string NetworkSettingsGrainKey = "network_settings";
        public const string ActivationMinionProperty = "activation";
        public const string KeywordsMinionProperty = "keywords";
        public const string PropertiesMinionProperty = "properties";
        public const string GroupsMinionProperty = "groups";
        /// <summary>
        /// These timestamp keys and the keys after them use lowercase snake_case strings, unlike
        /// the camelCase PackageVersionsMinionProperty above.
        /// </summary>
        public const string CreatedTimestampKey = "created_timestamp";
        public const string LastUpdatedTimestampKey = "last_updated_timestamp";
        public const string LastPresentTimestampKey = "last_present_timestamp";
        public const string TimestampKey = "timestamp";
        public const string StateKey = "state";
        public const string DataKey = "data";
        public const string ActivatedKey = "activated";
        public const string LicenseNameKey = "license_name";
        public const string LicenseVersionKey = "license_version";
        public const string AliasKey = "alias";
        public const string WorkspaceMinionProperty = "workspace";
        public const string MinionIdMinionProperty = "minion_id";
        /// <summary>
        /// "_id" is the field MongoDB reserves for a document's primary key. It is a separate field
        /// from "minion_id" on the line above.
        /// </summary>
        public const string MongoIdMinionProperty = "_id";
        public const string OrgIdMinionProperty = "org_id";
        public const string MinionInternalsProperty = "__internals__";

        /// <summary>
        /// Used as a resource ID for the auth service to identify resources that are not minions nor workspaces.
        /// </summary>
        public const string SystemResourceUri = "system";
    }
}
