using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    /// <summary>
    /// Definitions of the metadata keys used by salt jobs. Many of the metadata keys correspond directly to the
    /// key names returned in the job result messages from the minion agents.
    /// </summary>
    public static class JobMetadataConstants
    {
        /// <summary>
        /// "pkg" is a naming space (e.g. dictionary) used by Salt for all functions related to packages. This
        /// method retrieves all defined feeds on the calling minion.
        /// </summary>
        public const string GetFeedsFunctionName = "pkg.list_repos";

        /// <summary>
        /// nisysmgmt is a namespace for all functions related to system management. This namespace
        /// is for all functions related to a minion's grains.
        ///
        /// grains_items returns all key-value pairs contained in the minion's grains.
        /// </summary>
        public const string GetGrainsFunctionName = "nisysmgmt.grains_items";

        /// <summary>
        /// nisysmgmt is a namespace for functions related to system management. grains_item returns
        /// a single key-value pair in the minion's grains.
        /// </summary>
        public const string GetGrainsItemFunctionName = "nisysmgmt.grains_item";

        /// <summary>
        /// "pkg" is a naming space (e.g. dictionary) used by Salt for all functions
        /// related to package management. This method gets the list of installed packages
        /// on the selected minion.
        /// </summary>
        public const string GetInstalledPackagesFunctionName = "pkg.info_installed";

        /// <summary>
        /// The name of the job metadata function for nisysmgmt's state apply.
        /// This function requires two additional metadata keys: orgId and state.
        /// The orgId key specifies what feed should be queried for updates. The
        /// state key specifies what system state the nisysmgmt.state_apply
        /// function should apply.
        /// </summary>
        public const string NisysmgmtStateApplyFunctionName = "nisysmgmt.state_apply";

        /// <summary>
        /// The name of the job metadata function for nisysmgmt's set password.
        /// </summary>
        public const string SetPasswordFunctionName = "nisysmgmt.set_superuser_password";

        /// <summary>
        /// The name of the job metadata function for nisysmgmt's clear password.
        /// </summary>
        public const string ClearPasswordFunctionName = "nisysmgmt.clear_superuser_password";

        /// <summary>
        /// The name of the job metadata function for pkg's install.
        /// </summary>
        public const string InstallPackageFunctionName = "pkg.install";

        /// <summary>
        /// The name of the job metadata function for pkg's remove.
        /// </summary>
        public const string RemovePackageFunctionName = "pkg.remove";

        /// <summary>
        /// The name of the job metadata function for nisysmgmt's restart.
        /// </summary>
        public const string RestartFunctionName = "nisysmgmt.restart";

        /// <summary>
        /// The name of the job metadata function for nisysmgmt's restart_if_required.
        /// </summary>
        public const string RestartIfRequiredFunctionName = "nisysmgmt.restart_if_required";

        /// <summary>
        /// The name of the job metadata function for system's set_system_date.
        /// </summary>
        public const string SetSystemDateFunctionName = "system.set_system_date";

        /// <summary>
        /// The name of the job metadata function for system's set_system_time.
        /// </summary>
        public const string SetSystemTimeFunctionName = "system.set_system_time";

        /// <summary>
        /// The name of the job metadata function for system's set_system_timezone.
        /// </summary>
        public const string SetTimezoneFunctionName = "timezone.set_zone";

        /// <summary>
        /// The name of the job metadata function for system's get_system_date.
        /// </summary>
        public const string GetSystemDateFunctionName = "system.get_system_date";

        /// <summary>
        /// The name of the job metadata function for system's get_system_time.
        /// </summary>
        public const string GetSystemTimeFunctionName = "system.get_system_time";

        /// <summary>
        /// The name of the job metadata function for system's get_system_timezone.
        /// </summary>
        public const string GetTimezoneFunctionName = "timezone.get_zone";

        /// <summary>
        /// The name of the job metadata function for removing a package feed.
        /// </summary>
        public const string RemovePackageFeedFunctionName = "pkg.del_repo";

        /// <summary>
        /// The name of the job metadata function for adding a new package feed.
        /// </summary>
        public const string AddFeedFunctionName = "pkg.mod_repo";

        /// <summary>
        /// The name of the job metadata function to issue a minion unregistration.
        /// </summary>
        public const string UnregisterMinionFunctionName = "nisysmgmt.unregister";

        /// <summary>
        /// The name of the job metadata function to retrieve system properties.
        /// </summary>
        public const string GetSysapiPropertiesFunctionName = "nisysapi.get_props";

        /// <summary>
        /// The name of the job function to set minion blackout status.
        /// </summary>
        public const string SetMinionBlackoutFunctionName = "nisysmgmt.set_blackout";

        /// <summary>
        /// The name of the job function to unset minion blackout status.
        /// </summary>
        public const string UnsetMinionBlackoutFunctionName = "nisysmgmt.unset_blackout";

        /// <summary>
        /// The name of the job function to set network settings on a minion.
        /// </summary>
        public const string SetNetworkSettingsFunctionName = "nisysmgmt.set_network_address";

        /// <summary>
        /// The name of the job function to install a system image file.
        /// </summary>
        public const string InstallSystemImageFunctionName = "nilrt_system_image.install";

        /// <summary>
        /// The key of the cache key to use with the result of a sysapi command state (aka "resources")
        /// </summary>
        public const string SysapiMinionCacheResponseKey = "resources";

        /// <summary>
        /// The specified string "object_root" causes the minion to cache the result of this job into the cache used
        /// by the minion database for the collection "object_root".
        /// </summary>
        public const string UpdateMinionCacheKey = "_update_minion_db_col_root";

        /// <summary>
        /// The specified string "data_result" ties the root of the saved database object to the dictionary entry value of "data_result"
        /// as opposed to it being the entire minion job command result
        /// </summary>
        public const string UpdateMinionDatabaseDataRootKey = "_update_minion_db_data_root";

        /// <summary>
        /// The metadata key that specifies whether the saved data is stripped from the minion database object on success.
        /// </summary>
        public const string UpdateMinionDatabaseStripOnSuccessKey = "_update_minion_db_strip_data_on_success";

        /// <summary>
        /// The string "fun" (F.U.N... best name) is the key in the metadata dictionary that stores the enumeration
        /// of Salt functions that this particular Salt job will execute on its minions.
        /// </summary>
        public const string FunctionsMetadataKey = "fun";

        /// <summary>
        /// The string "timeout" is the key in the metadata dictionary that stores the number of seconds Salt will
        /// wait for the minion to complete this particular Salt job. Defaults to 60 seconds.
        /// </summary>
        public const string TimeoutMetadataKey = "timeout";

        /// <summary>
        /// The string "orgId" is the key in the metadata dictionary that stores the organization setting of the minion.
        /// </summary>
        public const string OrgIdMetadataKey = "orgId";

        /// <summary>
        /// A value of -1 for the TimeoutMetadataKey causes the metadata dictionary to wait for a result as long as the minion
        /// connection is alive.
        /// </summary>
        public const long InfiniteTimeoutMetadataValue = -1;

        /// <summary>
        /// The string "queued" is the key in the metadata dictionary that is set to true for a Salt job that is issued to a
        /// minion which is not connected to Salt at the moment. This means that the minion will recieve this job when it
        /// re-connects to Salt (and, possibly, other Salt jobs queued for it before this job)
        /// </summary>
        public const string QueuedMetadataKey = "queued";

        /// <summary>
        /// The string "minion_boot_time" is the key associated with the minions boot time (number of milliseconds since 1970)
        /// </summary>
        public const string MinionBootTimeMetadataKey = "minion_boot_time";

        /// <summary>
        /// Returns the minion process id (pid). Required so we may verify if a minion has restarted or not when attempting to
        /// apply a system configuration.
        /// </summary>
        public const string MinionProcessIdMetadataKey = "minion_pid";

        /// <summary>
        /// The string "nilrt_system_image_installed_time" is the key associated with the last time the minions system image was updated.
        /// This is the number of milliseconds since 1970
        /// </summary>
        public const string MinionSystemImageInstalledTimeMetadataKey = "nilrt_system_image_installed_time";

        /// <summary>
        /// The string "resent" is the key in the metadata dictionary that is associated with a boolean flag that tells whether a given
        /// salt job has been sent already once before, and therefore should never be sent again before the job times out.
        /// </summary>
        public const string ResentMetadataKey = "resent";

        /// <summary>
        /// If "resend_jid_if_not_running" is queued in the job metadata and set to true, then a re-start file will be written out
        /// for the minion to pull in the case that the job was not already present in the minion job queue at boot time.
        /// </summary>
        public const string ResendJobIdIfNotRunningMetadataKey = "resend_jid_if_not_running";

        /// <summary>
        /// If "execution_delay" is queued in the job metadata and there is a non-zero value to it, this signifies to the minion
        /// agent to delay the execution of the job for that long (in seconds) before actually running the job.
        /// </summary>
        public const string ExecutionDelayMetadataKey = "execution_delay";

        /// <summary>
        /// If "refresh_minion_cache" is queued in the job metadata and the job is dispatched to the minion, the update of the minion
        /// cache will be posted back to the API server once it is complete.
        /// </summary>
        public const string RefreshMinionCacheMetadataKey = "refresh_minion_cache";

        /// <summary>
        /// The metadata key used for the minion network settings.
        /// </summary>
        public const string MinionNetworkSettingsMetadataKey = "minion_network_settings";

        /// <summary>
        /// If the "refresh_minion_cache" metadata key is "feeds", this will contain the result of the refreshed feeds data
        /// </summary>
        public const string RefreshFeedsMinionCacheKey = "feeds";

        /// <summary>
        /// If the "refresh_minion_cache" metadata key is "grains", this will contain the result of the refreshed grains data
        /// </summary>
        public const string RefreshGrainsMinionCacheKey = "grains";

        /// <summary>
        /// If the "refresh_minion_cache" metadata key is "grains_item", this will contain the result of the refreshed grains data
        /// </summary>
        public const string RefreshGrainsItemMinionCacheKey = "grains_item";

        /// <summary>
        /// If the "refresh_minion_cache" metadata key is "packages", this will contain the result of the refreshed installed packages data
        /// </summary>
        public const string RefreshPackagesMinionCacheKey = "packages";

        /// <summary>
        /// If the "refresh_minion_cache" metadata key is "sysapi", this will contain the result of the refreshed sysapi data
        /// </summary>
        public const string RefreshSysapiMinionCacheKey = "sysapi";

        /// <summary>
        /// If the "refresh_minion_cache" metadata key is "all", this will contain the result of the refreshed feeds, grains and packages data
        /// </summary>
        public const string RefreshAllMinionCachesKey = "all";

        /// <summary>
        /// Keys being used to store sensitive data needing to be obfuscated (and not seeable by UI, etc).
        /// </summary>
        public const string SensitiveDataPlaceholder = "********";

        /// <summary>
        /// The string "_on_connect" defines a metadata key for specifying a salt state to use as a 'connect-time' method.
        /// This states function is expected to return a list of dicts that have the keys "fun" and "arg" (list of args)
        /// defining which salt function the minion and retrieve metadata for, to be later sent to the api server in the minion_job_result
        /// salt message.
        /// </summary>
        public const string OnConnectMetadataKey = "_on_connect";

        /// <summary>
        /// The string "_delete_on_success" defines a metadata key for specifying whether the salt job results should be
        /// deleted when the callback is successful.
        /// </summary>
        public const string DeleteOnSuccessMetadataKey = "_delete_on_success";

        /// <summary>
        /// The string "_hidden" defines a metadata key for specifying whether the salt job results should be filtered
        /// out of job listings.
        /// </summary>
        public const string HiddenMetadataKey = "_hidden";

        /// <summary>
        /// The default timeout for a refresh job is 60 seconds.
        /// </summary>
        public const int RefreshJobTimeout = 60;

        /// <summary>
        /// The number of attempts that we've made to aquire the context for running this job.
        /// </summary>
        public const string AttemptCountMetadataKey = "_attempt_count";

        /// <summary>
        /// The number of automatic retry attempts we've made. This is the number of Jobs, not the number of
        /// invocations of a Job.
        /// </summary>
        public const string RetryAttempts = "_retry_attempts";

        /// <summary>
        /// The metadata function name for unregistering multiple minions.
        /// </summary>
        public const string UnregisterMinionsFunctionName = "nisysmgmt.unregister_minions";

        #region Salt API

        /// <summary>
        /// The key in Salt metadata that stores remote user id. This key name is outlined in the
        /// Salt API documentation.
        /// </summary>
        public const string RemoteUserIdKey = "ws_userid";

        /// <summary>
        /// The key in Salt metadata that stores remote user. This key name is outlined in the
        /// Salt API documentation.
        /// </summary>
        public const string RemoteUserKey = "ws_user";

        /// <summary>
        /// The key in Salt metadata that stores user id. This key name is outlined in the
        /// Salt API documentation.
        /// </summary>
        public const string UserIdKey = "user_id";

        /// <summary>
        /// The key in Salt metadata that stores user login. This key name is outlined in the
        /// Salt API documentation.
        /// </summary>
        public const string UserLoginKey = "user_login";

        #endregion

        #region Jobs

        /// <summary>
        /// The name of the Salt job function for applying desired state.
        /// </summary>
        public const string StateApplyFunctionName = "state.apply";

        /// <summary>
        /// The name of the Salt job function for checking running Salt jobs.
        /// </summary>
        public const string SaltUtilRunningFunctionName = "saltutil.running";

        /// <summary>
        /// The name of the Salt job function for refreshing Pillar data.
        /// </summary>
        public const string SaltUtilPillarRefreshFunctionName = "saltutil.refresh_pillar";

        #endregion

        #region Salt Runners

        /// <summary>
        /// The name of the Salt runner function for accepting minion keys.
        /// </summary>
        public const string SaltWheelKeyAcceptFunctionName = "key.accept";

        /// <summary>
        /// The name of the Salt runner function for deleting minion keys.
        /// </summary>
        public const string SaltWheelKeyDeleteFunctionName = "key.delete_dict";

        /// <summary>
        /// The name of the Salt runner function for rejecting minion keys.
        /// </summary>
        public const string SaltWheelKeyRejectFunctionName = "key.reject";

        /// <summary>
        /// The name of the Salt runner function for generating accepted keys.
        /// </summary>
        public const string SaltWheelKeyGenAcceptFunctionName = "key.gen_accept";

        /// <summary>
        /// The name of the Salt runner function for getting master key.
        /// </summary>
        public const string SaltWheelKeyMasterFingerFunctionName = "key.finger_master";

        /// <summary>
        /// The name of the Salt runner function for printing keys.
        /// </summary>
        public const string SaltWheelKeyPrintFunctionName = "key.print";

        /// <summary>
        /// The name of the Salt wheel module that retrieves callback info about connected minions.
        /// </summary>
        public const string SaltWheelMinionsConnectedFunctionName = "minions.connected";

        /// <summary>
        /// The name of the Salt wheel module that validates rabbitmq default user and creates it if it does not exists.
        /// </summary>
        public const string SaltWheelValidateOrCreateRabbitMQCredentials = "nisysmgmt.validate_or_create_rabbitmq_credentials";

        /// <summary>
        /// The name of the last salt function that writes the pillar roots file, this is used for replication and version migration.
        /// </summary>
        public const string SaltWheelWritePillarRootsFile = "pillar_roots.write";

        /// <summary>
        /// The name of the Salt runner function that unregisters minion data after a single minion is deleted.
        /// </summary>
        public const string SaltDeleteMinionsData = "nisysmgmt.unregister_minions";

        /// <summary>
        /// Salt api properties used when calling the function "pkg.installed".
        /// </summary>
        public static readonly List<object> GetInstalledPackagesArguments = new List<object>
        {
            new Dictionary<string, object>
            {
                {"__kwarg__", true},
                {"attr", new List<object>
                    {
                        "description",
                        "displayname",
                        "displayversion",
                        "group",
                        "packager",
                        "priority",
                        "releasenotes",
                        "url",
                        "uservisible",
                        "version",
                        "wininsttype",
                        "storeproduct"
                    }
                }
            }
        };
        #endregion

        /// <summary>
        /// The named of the system link packages installed on device.
        /// </summary>
        internal static readonly string[] SystemLinkRelatedPackageNames =
        {
            "ni-sysmgmt-minionagent-x86",
            "ni-sysmgmt-salt-minion-support-x86",
            "ni-sysmgmt-minionagent",
            "ni-sysmgmt-salt-minion-support",
            "ni-systemlink-client"
        };

        // The names of all the Module functions associated with modifying installed package versions through our salt states.
        internal static readonly string[] PkgFunctionNames =
        {
            InstallPackageFunctionName,
            "pkg.upgrade"
        };
    }
}
