using NationalInstruments.SystemsManagementService.Infrastructure.Errors;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;
using V0 = NationalInstruments.SystemsManagementService.Infrastructure.Jobs.V0;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Migration
{
    /// <summary>
    /// Provides simple extension methods for converting data between versions
    /// </summary>
    public static class JobEntryMigrationExtensions
    {
        /// <summary>
        /// Extension method to upgrade the DTO to the latest type
        /// </summary>
        /// <param name="job">The old V0 DTO</param>
        /// <returns>The V1 DTO</returns>
        public static JobEntry ToJobEntryV1(this V0.JobEntry job)
        {
            var jobEntry = new JobEntry()
            {
                Id = job.Id,
                Jid = job.Jid,
                LastUpdatedTimestamp = job.LastUpdatedTimestamp,
                Config = job.Config?.ToJobConfigurationEntryV1(),
                CreatedTimestamp = job.CreatedTimestamp,
                DispatchedTimestamp = job.CreatedTimestamp,
                Result = job.Result?.ToJobResultEntryV1(),
                Metadata = job.GetMetadata(),
                State = ToJobStateV1(job.State)
            };

            // Jobs with no config, no function or no metadata cannot be represented in V1, so they
            // are rejected with a FormatException.
            if (jobEntry.Config == null || (jobEntry.Config.Fun == null || !jobEntry.Config.Fun.Any()) || jobEntry.Metadata == null)
            {
                throw new FormatException();
            }

            return jobEntry;
        }

        /// <summary>
        /// Extension method to upgrade the JobConfigurationEntry to the latest type
        /// </summary>
        /// <param name="configurationEntry">The old JobConfigurationEntry object</param>
        /// <returns>The JobConfigurationEntry to migrate to</returns>
        public static JobConfigurationEntry ToJobConfigurationEntryV1(this V0.JobConfigurationEntry configurationEntry)
        {
            if (configurationEntry == null)
            {
                return null;
            }

            return new JobConfigurationEntry()
            {
                Arg = GetArgumentsFromObject(configurationEntry.Arg, configurationEntry.Fun),
                Fun = GetItemsFromObject<string>(configurationEntry.Fun),
                Tgt = GetItemsFromObject<string>(configurationEntry.Tgt),
                User = configurationEntry.User
            };
        }

        /// <summary>
        /// Extension method to upgrade the JobResultEntry to the latest type
        /// </summary>
        /// <param name="resultEntry">The old JobResultEntry object</param>
        /// <returns>The JobResultEntry to migrate to</returns>
        public static JobResultEntry ToJobResultEntryV1(this V0.JobResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                return null;
            }

            return new JobResultEntry()
            {
                Retcode = GetItemsFromObject<int>(resultEntry.Retcode),
                Return = GetReturnFromObject(resultEntry.Return),
                Success = GetItemsFromObject<bool>(resultEntry.Success)
            };
        }

        /// <summary>
        /// Extension method to downgrade the DTO to the old type
        /// </summary>
        /// <param name="job">The new V1 DTO</param>
        /// <returns>The V0 DTO</returns>
        public static V0.JobEntry ToJobEntryV0(this JobEntry job)
        {
            return new V0.JobEntry()
            {
                Id = job.Id,
                Jid = job.Jid,
                Functions = job.Config?.Fun,
                LastUpdatedTimestamp = job.LastUpdatedTimestamp,
                Config = job.Config?.ToJobConfigurationEntryV0(job.Metadata),
                CreatedTimestamp = job.CreatedTimestamp,
                Result = job.Result?.ToJobResultEntryV0(),
                State = (int)job.State
            };
        }

        /// <summary>
        /// Extension method to downgrade the JobConfigurationEntry to the old type
        /// </summary>
        /// <param name="configurationEntry">The new JobConfigurationEntry object</param>
        /// <param name="metadata">The metadata</param>
        /// <returns>The JobConfigurationEntry to migrate to</returns>
        public static V0.JobConfigurationEntry ToJobConfigurationEntryV0(this JobConfigurationEntry configurationEntry, Dictionary<string, object> metadata)
        {
            // A timeout of -1 in V1 is written as 0 for V0. This rewrites the caller's metadata
            // dictionary in place, and it runs even when the config is null.
            if (metadata?.ContainsKey(JobMetadataConstants.TimeoutMetadataKey) == true)
            {
                if (Convert.ToInt64(metadata[JobMetadataConstants.TimeoutMetadataKey]) == JobMetadataConstants.InfiniteTimeoutMetadataValue)
                {
                    metadata[JobMetadataConstants.TimeoutMetadataKey] = 0;
                }
            }

            if (configurationEntry == null)
            {
                return null;
            }

            return new V0.JobConfigurationEntry()
            {
                Arg = new List<object>(configurationEntry.Arg),
                Fun = configurationEntry.Fun,
                Tgt = configurationEntry.Tgt,
                User = configurationEntry.User,
                JobKeywordArguments = new V0.JobKeywordArguments()
                {
                    Metadata = metadata
                }
            };
        }

        /// <summary>
        /// Extension method to downgrade the JobResultEntry to the old type
        /// </summary>
        /// <param name="resultEntry">The new JobResultEntry object</param>
        /// <returns>The JobResultEntry to migrate to</returns>
        public static V0.JobResultEntry ToJobResultEntryV0(this JobResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                return null;
            }

            return new V0.JobResultEntry()
            {
                Retcode = resultEntry.Retcode,
                Return = resultEntry.Return ?? Enumerable.Empty<object>().ToList(),
                Success = resultEntry.Success,
                StatusCode = resultEntry.Retcode?.ToList()
            };
        }

        /// <summary>
        /// Get the items from the given object
        /// </summary>
        /// <typeparam name="T">The type of the object</typeparam>
        /// <param name="item">The object which has values</param>
        /// <returns>The list of items from the parameter</returns>
        public static List<T> GetItemsFromObject<T>(object item)
        {
            if (item == null)
            {
                return null;
            }

            // A single value of exactly type T becomes a one-item list; a List<object> is cast
            // item by item, with null items becoming default(T), e.g. 0 for int. Any other type,
            // including a subtype or a typed list, throws.
            if (item.GetType() == typeof(T))
            {
                return new List<T> { (T)item };
            }

            if (item.GetType() == typeof(List<object>))
            {
                return (item as List<object>).ConvertAll(x => x == null ? default(T) : (T)x);
            }

            throw new InvalidArgumentException();
        }

        /// <summary>
        /// Get the list of the arguments from object
        /// </summary>
        /// <param name="arguments">The arguments object from job entry</param>
        /// <param name="fun">The fun is string or string list</param>
        /// <returns>The JobArg list</returns>
        public static List<List<object>> GetArgumentsFromObject(List<object> arguments, object fun)
        {
            if (arguments == null)
            {
                return null;
            }

            // A string function means one call, so the arguments form a single list; otherwise
            // each argument is taken as the list for one function, and non-list items become null.
            if (fun.GetType() == typeof(string))
            {
                return new List<List<object>> { arguments };
            }

            List<List<object>> newArguments = new List<List<object>>();
            arguments.ForEach(arg => newArguments.Add(arg as List<object>));

            return newArguments;
        }

        private static Dictionary<string, object> GetMetadata(this V0.JobEntry jobEntry)
        {
            if (jobEntry.Config == null || jobEntry.Config.JobKeywordArguments == null)
            {
                return null;
            }

            // State data is added into the V0 metadata dictionary itself, not a copy. A key
            // already present there makes Add throw, and a null Metadata with non-null state data
            // throws as well.
            var metadata = jobEntry.Config.JobKeywordArguments.Metadata;
            if (jobEntry.JobStateData != null)
            {
                foreach (var state in jobEntry.JobStateData)
                {
                    metadata.Add(state.Key, state.Value);
                }
            }

            return metadata;
        }

        private static List<object> GetReturnFromObject(object item)
        {
            if (item == null)
            {
                return null;
            }

            if (item.GetType() == typeof(List<object>))
            {
                return item as List<object>;
            }

            return new List<object> { item };
        }

        private static JobState ToJobStateV1(int jobState)
        {
            // V0 states 2 and 3 both become Canceled; every other value is cast directly, so the
            // numbering of JobState must match V0 for those values.
            if (jobState == 2 || jobState == 3)
            {
                return JobState.Canceled;
            }

            return (JobState)jobState;
        }
    }
}
