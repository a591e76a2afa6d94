using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Jobs
{
    public static class JobEntryExtensions
    {
        /// <summary>
        /// Timeouts are in seconds and the keys are matched by function name. For example,
        /// pkg.install maps to 86400 seconds and a restart maps to 900 seconds.
        /// </summary>
        private static readonly Dictionary<List<string>, long> TimeoutClasses = new Dictionary<List<string>, long>()
        {
            { new List<string> { JobMetadataConstants.InstallPackageFunctionName, JobMetadataConstants.RemovePackageFunctionName }, 24 * 60 * 60},
            { new List<string> { JobMetadataConstants.RestartFunctionName, JobMetadataConstants.RestartIfRequiredFunctionName }, 15 * 60},
            { new List<string> { JobMetadataConstants.InstallSystemImageFunctionName }, 10 * 60}
        };
        /// <summary>
        /// Default timeout is 30 seconds, and it is also the per-function unit for pkg.del_repo
        /// jobs.
        /// </summary>
        private const long DefaultTimeoutGeneral = 30;

        /// <summary>
        /// A quick way to know if this job is queued.
        /// </summary>
        public static bool IsQueuedJob(this JobEntry job)
        {
            return HasMetadataSet(job, JobMetadataConstants.QueuedMetadataKey);
        }

        /// <summary>
        /// Check if this is a hidden job.
        /// </summary>
        public static bool IsHidden(this JobEntry job)
        {
            return HasMetadataSet(job, JobMetadataConstants.HiddenMetadataKey);
        }

        /// <summary>
        /// Check if job has boot time, normally used for registering jobs.
        /// </summary>
        public static bool HasBootTimeSet(this JobEntry job)
        {
            return HasMetadata(job, JobMetadataConstants.MinionBootTimeMetadataKey);
        }

        /// <summary>
        /// Check if job has the process ID.
        /// </summary>
        public static bool HasProcessIdSet(this JobEntry job)
        {
            return HasMetadata(job, JobMetadataConstants.MinionProcessIdMetadataKey);
        }

        /// <summary>
        /// Check if job has the time that the system image was installed.
        /// </summary>
        public static bool HasSystemImageInstalledTimeSet(this JobEntry job)
        {
            return HasMetadata(job, JobMetadataConstants.MinionSystemImageInstalledTimeMetadataKey);
        }

        /// <summary>
        /// Check if job has the network diagnostic data.
        /// </summary>
        public static bool HasNetworkSettingsSet(this JobEntry job)
        {
            return HasMetadata(job, JobMetadataConstants.MinionNetworkSettingsMetadataKey);
        }

        public static bool DeleteOnSuccess(this JobEntry job)
        {
            return HasMetadataSet(job, JobMetadataConstants.DeleteOnSuccessMetadataKey);
        }

        private static bool HasMetadataSet(JobEntry job, string key)
        {
            if (job.Metadata == null)
            {
                return false;
            }

            if (!job.Metadata.TryGetValue(key, out var result))
            {
                return false;
            }

            // Casting to bool throws InvalidCastException when the stored value is not a boxed
            // bool.
            return (bool)result;
        }

        private static bool HasMetadata(JobEntry job, string key)
        {
            if (job.Metadata == null)
            {
                return false;
            }

            return job.Metadata.ContainsKey(key);
        }

        /// <summary>
        /// Checks if the job has been dispatched.
        /// </summary>
        public static bool IsDispatched(this JobEntry job)
        {
            return job.DispatchedTimestamp.HasValue;
        }

        /// <summary>
        /// Check if the job contains a function name.
        /// </summary>
        /// <param name="functionName"></param>
        public static bool ContainsFunction(this JobEntry job, string functionName)
        {
            // Throws when Config or Fun is null.
            return job.Config.Fun.Contains(functionName);
        }

        /// <summary>
        /// Find the index of a function name.
        /// </summary>
        /// <param name="functionName"></param>
        public static int FindFunctionIndex(this JobEntry job, string functionName)
        {
            return job.Config.Fun.FindIndex(fname => fname == functionName);
        }

        /// <summary>
        /// Check if the job is a software deployment job that will require unique handling.
        /// This is indicated by the containment of a known name, like in "pkg.install".
        /// </summary>
        public static bool IsSoftwareDeployJob(this JobEntry job)
        {
            return job.Config.Fun.Contains(JobMetadataConstants.StateApplyFunctionName) || JobMetadataConstants.PkgFunctionNames.Any(name => job.Config.Fun.Contains(name));
        }

        public static bool IsSystemImageUpgradeJob(this JobEntry job)
        {
            return job.Config.Fun.Contains(JobMetadataConstants.InstallSystemImageFunctionName);
        }

        public static bool IsOnConnectJob(this JobEntry job)
        {
            return GetMetadata<bool>(job, JobMetadataConstants.OnConnectMetadataKey, false);
        }

        /// <summary>
        /// Appends the given functionName and arguments to the JobConfiguration.
        /// </summary>
        /// <param name="functionName"></param>
        /// <param name="arguments"></param>
        /// <returns>Job with added function</returns>
        public static JobEntry AppendFunction(this JobEntry job, string functionName, List<object> arguments)
        {
            var configuration = job?.Config;
            if (configuration?.Fun == null)
            {
                return null;
            }

            // The assumption here is that when the JobEntry was created Args were both null anyways.
            if (configuration.Arg == null && arguments != null)
            {
                configuration.Arg = new List<List<object>>();
                configuration.Fun.ForEach(fun => configuration.Arg.Add(new List<object>()));
            }

            configuration.Fun.Add(functionName);
            // When Arg exists, a null arguments list adds an empty entry, so the indexes keep
            // lining up.
            if (configuration.Arg != null)
            {
                configuration.Arg.Add(arguments ?? new List<object>());
            }

            return job;
        }

        public static bool ContainsAnyFunction(this JobEntry job, List<string> functionsList)
        {
            return functionsList.Any(function => ContainsFunction(job, function));
        }

        public static long GetFunctionCount(this JobEntry job)
        {
            return job.Config.Fun.Count;
        }

        /// <summary>
        /// Get the job's current timeout. The priority order for job timeouts is as follows:
        ///    1. Custom timeout defined in the job's metadata.
        ///    2. Timeout associated with a known job type.
        ///        * For example: 'pkg.install' and 'pkg.remove' tend to mean software installs.
        ///    3. Timeout associated with a known function type.
        ///        * For example: 'pkg.del_repo' tends to be a quick job that happens immediately before
        ///            other software installs. Don't use a job type since this won't overlap.
        ///        * For example: 'nisysmgmt.unregister' tends to mean sending a lot of FNET UDP messages,
        ///            so scale linearly with number of targets.
        ///    4. Default timeout.
        /// </summary>
        public static float GetJobTimeout(this JobEntry job)
        {
            // A metadata timeout wins over everything else, and a value of -1 turns the timeout
            // check off.
            if (job.Metadata?.ContainsKey(JobMetadataConstants.TimeoutMetadataKey) == true && job.Metadata[JobMetadataConstants.TimeoutMetadataKey] != null)
            {
                return Convert.ToInt64(job.Metadata[JobMetadataConstants.TimeoutMetadataKey]);
            }

            // The largest class is tried first, so a job that mixes install and restart gets 86400
            // seconds.
            foreach (var timeoutClass in TimeoutClasses.OrderByDescending(x => x.Value))
            {
                if (job.ContainsAnyFunction(timeoutClass.Key))
                {
                    return timeoutClass.Value;
                }
            }

            if (job.ContainsFunction(JobMetadataConstants.RemovePackageFeedFunctionName))
            {
                // Scales with the function count. For example, 3 functions give 90 seconds.
                return job.GetFunctionCount() * DefaultTimeoutGeneral;
            }
            else if (job.ContainsFunction(JobMetadataConstants.UnregisterMinionFunctionName))
            {
                // 5 seconds per target with a 30 second floor. For example, 10 targets give 50
                // seconds.
                return Math.Max(DefaultTimeoutGeneral, 5 * job.Config.Tgt.Count);
            }

            return DefaultTimeoutGeneral;
        }

        /// <summary>
        /// Check if the job is InProgress and dispatched timestamp + custom timeout has elapsed?
        /// </summary>
        public static bool IsJobTimedOut(this JobEntry job)
        {
            if (job.State != JobState.InProgress || !job.IsDispatched())
            {
                return false;
            }

            float timeout = job.GetJobTimeout();
            // -1 can only come from metadata and means the job never times out.
            if (timeout == JobMetadataConstants.InfiniteTimeoutMetadataValue)
            {
                return false;
            }

            var expiresAt = job.DispatchedTimestamp + TimeSpan.FromSeconds(timeout);
            // The check uses local time, matching the DateTime.Now used for the stored timestamps.
            return DateTime.Now.CompareTo(expiresAt) >= 0;
        }

        public static IEnumerable<List<object>> GetArgumentsForFunction(this JobEntry job, string function)
        {
            for (int i = 0; i < job.Config.Fun.Count; i++)
            {
                if (job.Config.Fun[i] == function)
                {
                    // Assumes Arg is aligned with Fun. A missing Arg list throws.
                    yield return job.Config.Arg[i];
                }
            }
        }

        /// <summary>
        /// Replaces sensitive string content
        /// </summary>
        public static JobEntry HideSensitiveData(this JobEntry job)
        {
            // The first argument is masked in place. The change also affects any copy that shares
            // the Config lists.
            IEnumerable<List<object>> arguments = job.GetArgumentsForFunction(JobMetadataConstants.SetPasswordFunctionName);
            foreach (var argument in arguments)
            {
                argument[0] = JobMetadataConstants.SensitiveDataPlaceholder;
            }

            return job;
        }

        /// <summary>
        /// Encrypts sensitive string content in the job
        /// </summary>
        public static JobEntry EncryptSensitiveData(this JobEntry job, ISystemsManagementEncryptionProvider encryptionProvider)
        {
            IEnumerable<List<object>> arguments = job.GetArgumentsForFunction(JobMetadataConstants.SetPasswordFunctionName);
            foreach (var argument in arguments)
            {
                // This runs lazily over the Arg lists in place. A missing or empty password
                // argument makes Encrypt throw.
                argument[0] = encryptionProvider.Encrypt(argument[0] as string);
            }

            return job;
        }

        /// <summary>
        /// Decrypts sensitive string content in the job
        /// </summary>
        public static JobEntry DecryptSensitiveData(this JobEntry job, ISystemsManagementEncryptionProvider encryptionProvider)
        {
            IEnumerable<List<object>> arguments = job.GetArgumentsForFunction(JobMetadataConstants.SetPasswordFunctionName);
            foreach (var argument in arguments)
            {
                argument[0] = encryptionProvider.Decrypt(argument[0] as string);
            }

            return job;
        }

        private static T GetMetadata<T>(this JobEntry job, string key, T defaultValue)
        {
            if (job?.Metadata == null)
            {
                return defaultValue;
            }

            if (!job.Metadata.TryGetValue(key, out var value))
            {
                return defaultValue;
            }

            // The stored value is cast directly, so an int that was deserialized as a long or a
            // JsonElement throws InvalidCastException.
            return (T)value;
        }

        //defaulting to attempt count of 1 as first valid attempt
        public static int GetAttemptCount(this JobEntry job)
        {
            return job.GetMetadata(JobMetadataConstants.AttemptCountMetadataKey, 1);
        }

        public static void IncrementAttemptCount(this JobEntry job)
        {
            // Throws when Metadata is null. The first increment stores 2 because the default count
            // is 1.
            job.Metadata[JobMetadataConstants.AttemptCountMetadataKey] = job.GetAttemptCount() + 1;
        }

        public static int GetRetryAttempts(this JobEntry job)
        {
            return job.GetMetadata(JobMetadataConstants.RetryAttempts, 1);
        }

        public static string GetOrgId(this JobEntry job)
        {
            return job.GetMetadata<string>(JobMetadataConstants.OrgIdMetadataKey, null);
        }

        public static object GetNetworkSettings(this JobEntry job)
        {
            return job.GetMetadata<object>(JobMetadataConstants.MinionNetworkSettingsMetadataKey, null);
        }

        public static string GetResendJobIdIfNotRunning(this JobEntry job)
        {
            return job.GetMetadata<string>(JobMetadataConstants.ResendJobIdIfNotRunningMetadataKey, null);
        }

        public static void SetExecutionDelay(this JobEntry job, double executionDelay)
        {
            // Throws when Metadata is null.
            job.Metadata[JobMetadataConstants.ExecutionDelayMetadataKey] = executionDelay;
        }

        public static double GetExecutionDelay(this JobEntry job)
        {
            return job.GetMetadata(JobMetadataConstants.ExecutionDelayMetadataKey, default(double));
        }
    }

}
