/*
 * Holds the permission action strings as nested static classes, one per resource. The class name
 * picks the prefix, such as system, system-job, system-group, system-unmanaged or system-package.
 * Each action is a get-only property returning a fixed resource:Action literal, so callers compare
 * or send the exact text.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure
{
    public static class AuthorizationActions
    {
        /// <summary>
        /// Actions on managed systems, from job execution and cancellation to reads of metadata,
        /// targeting data, jobs and the system API.
        /// </summary>
        public static class ManagedSystem
        {
            public static string ExecuteJob { get => "system:ExecuteJob"; }
            public static string CancelJob { get => "system:CancelJob"; }
            public static string Create { get => "system:Create"; }
            public static string ReadMetadata { get => "system:ReadMetadata"; }

            // These next three are all different types of targeting data returned by salt
            // They represent distinct permissions
            public static string ReadPackages { get => "system:ReadPackages"; }
            public static string ReadGrains { get => "system:ReadGrains"; }
            public static string ReadFeeds { get => "system:ReadFeeds"; }

            public static string ReadSysApi { get => "system:ReadSysApi"; }
            public static string Delete { get => "system:Delete"; }
            public static string Update { get => "system:Update"; }
            public static string ReadJobs { get => "system:ReadJobs"; }
        }

        public static class SystemJob
        {
            public static string Execute { get => "system-job:Execute"; }
        }

        public static class Group
        {
            public static string Create { get => "system-group:Create"; }
            public static string Read { get => "system-group:Read"; }
            public static string Update { get => "system-group:Update"; }
            public static string Delete { get => "system-group:Delete"; }
        }

        /// <summary>
        /// Unmanaged systems and packages each expose only a Read action.
        /// </summary>
        public static class UnmanagedSystem
        {
            public static string Read { get => "system-unmanaged:Read"; }
        }

        public static class Package
        {
            public static string Read { get => "system-package:Read"; }
        }
    }
}
