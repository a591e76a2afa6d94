/*
 * Turns tagged salt event messages into typed events for subscribers. A derived listener calls
 * ListenForEvents to resolve and cache the org id, then passes each message's tag, org id and data
 * dictionary to HandleEvent. HandleEvent matches the tag against job-return, presence, package,
 * feed, grains, status, sysapi and package-progress patterns and awaits the matching On* method.
 * Those methods copy fields from the dictionary into event args and await the async event, so
 * HandleEvent finishes only after the subscribers do. Dispose runs DisposeManagedObjects once and
 * sets the Disposed flag that derived listeners check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using NationalInstruments.SystemsManagementService.Infrastructure.Jobs;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class SaltListenerBase : ISaltListener
    {
        private readonly IUserServicesClient _userServicesClient;
        private readonly string _whitelistedApiKey;
        private string _systemLinkOrgId;
        private bool _disposed = false;

        public SaltListenerBase(IUserServicesClient userServicesClient, string whitelistedApiKey)
        {
            _userServicesClient = userServicesClient;
            _whitelistedApiKey = whitelistedApiKey;
        }

        public virtual async Task ListenForEvents()
        {
            // Must finish before events are handled, because SystemLinkOrgId stays null until then
            // and the derived listener uses it as the fallback org.
            var systemLinkOrg = await _userServicesClient.GetSystemLinkOrgAsync(_whitelistedApiKey);
            _systemLinkOrgId = systemLinkOrg.Id;
        }

        public event AsyncEventHandler<EventArgs> Connected;
        public event AsyncEventHandler<JobCompletedEventArgs> JobCompleted;
        public event AsyncEventHandler<JobProgressEventArgs> JobProgress;
        public event AsyncEventHandler<MinionsPresentEventArgs> MinionsPresent;
        public event AsyncEventHandler<MinionsDisconnectedEventArgs> MinionsDisconnected;
        public event AsyncEventHandler<PackagesChangedEventArgs> PackagesChanged;
        public event AsyncEventHandler<FeedsChangedEventArgs> FeedsChanged;
        public event AsyncEventHandler<GrainsChangedEventArgs> GrainsChanged;
        public event AsyncEventHandler<StatusChangedEventArgs> StatusChanged;
        public event AsyncEventHandler<SysapiInfoChangedEventArgs> SysapiInfoChanged;

        /// <summary>
        /// Get-only with no setter or initializer, so the base always reports false; derived
        /// listeners override it.
        /// </summary>
        public virtual bool IsConnected { get; }

        protected string SystemLinkOrgId => _systemLinkOrgId;
        
        protected bool Disposed => _disposed;

        protected Task OnSaltApiConnected()
        {
            // Subscribers receive null as the event args.
            return Connected.InvokeAsync(this, null);
        }

        protected async Task HandleEvent(string tag, string orgId, IDictionary<string, object> data, ILogger logger)
        {
            // Cases are tested top to bottom and the first match wins; unmatched tags are ignored.
            // Each case logs before and after awaiting its handler, so the COMPLETED line marks
            // the end of subscriber work.
            switch (tag)
            {
                // Matches job-return tags such as salt/job/123/ret/m1, which starts with salt/job/
                // and contains /ret. Nothing is raised unless both jid and id are present.
                case var _ when tag.StartsWith("salt/job/", StringComparison.Ordinal) &&
                    tag.Contains("/ret", StringComparison.InvariantCulture):
                    {
                        var jobId = data.Value<string>("jid");
                        var minionId = data.Value<string>("id");
                        if (jobId != null && minionId != null)
                        {
                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' Job: '{jobId}' " +
                                           $"on minion: '{minionId}' is completed.");

                            await OnJobCompleted(orgId, data);

                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' COMPLETED Job: '{jobId}' " +
                                           $"on minion: '{minionId}' is completed.");
                        }
                        break;
                    }
                // Raised for every present message, even one with an empty list, unlike the change
                // case below, which needs at least one lost minion.
                case "salt/presence/present":
                    {
                        var presentMinions = data.Value<List<object>>("present");
                        var serializedPresentMinions = presentMinions.Serialize();
                        logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' Minions: '{serializedPresentMinions}' present.");

                        await OnMinionsPresent(orgId, presentMinions, data);

                        logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' COMPLETED Minions: " +
                                       $"'{serializedPresentMinions}' present.");
                        break;
                    }         
                case "salt/presence/change":
                    {
                        var lostMinions = data.Value<List<object>>("lost");
                        // An empty lost list raises no event and logs nothing.
                        if (lostMinions.Count > 0)
                        {
                            var serializedLostMinions = lostMinions.Serialize();
                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' Minions: '{serializedLostMinions}' disconnected.");

                            await OnMinionsDisconnected(orgId, lostMinions, data);

                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' COMPLETED Minions: " +
                                           $"'{serializedLostMinions}' disconnected.");
                        }
                        break;
                    }
                // Either an explicit package-change tag or a salt beacon tag ending in the inotify
                // path of the opkg status file raises PackagesChanged, provided the message
                // carries a minion id.
                case var _ when tag.StartsWith("nisysmgmt/package/change/", StringComparison.Ordinal) ||
                            (tag.EndsWith("/inotify//var/lib/opkg/status", StringComparison.Ordinal) &&
                            tag.StartsWith("salt/beacon/", StringComparison.Ordinal)):
                    {
                        var minionId = data.Value<string>("id");
                        if (minionId != null)
                        {
                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' Packages changed " +
                                           $"on minion: '{minionId}'.");

                            await OnPackagesChanged(orgId, data);

                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' COMPLETED Packages changed " +
                                           $"on minion: '{minionId}'.");
                        }
                        break;
                    }
                // Same shape as the package case: an explicit feed-change tag or a salt beacon tag
                // ending in the inotify path of /etc/opkg raises FeedsChanged.
                case var _ when tag.StartsWith("nisysmgmt/feed/change/", StringComparison.Ordinal) ||
                            (tag.EndsWith("/inotify//etc/opkg", StringComparison.Ordinal)
                             && tag.StartsWith("salt/beacon/", StringComparison.Ordinal)):
                    {
                        var minionId = data.Value<string>("id");
                        if (minionId != null)
                        {
                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' Feeds changed " +
                                           $"on minion: '{minionId}'.");

                            await OnFeedsChanged(orgId, data);

                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' COMPLETED Feeds changed " +
                                           $"on minion: '{minionId}'.");
                        }
                        break;
                    }
                // The grains, status and sysapi cases each need only a minion id here; their
                // payloads are read later from the nested data entry.
                case var _ when tag.StartsWith("nisysmgmt/grains/update/", StringComparison.Ordinal):
                    {
                        var minionId = data.Value<string>("id");
                        if (minionId != null)
                        {
                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' Grains changed " +
                                           $"on minion: '{minionId}'.");

                            await OnGrainsChanged(orgId, data);

                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' COMPLETED Grains changed " +
                                           $"on minion: '{minionId}'.");
                        }

                        break;
                    }
                case var _ when tag.StartsWith("nisysmgmt/status/update/", StringComparison.Ordinal):
                    {
                        var minionId = data.Value<string>("id");
                        if (minionId != null)
                        {
                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' Status changed " +
                                           $"on minion: '{minionId}'.");

                            await OnStatusChanged(orgId, data);

                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' COMPLETED Status changed " +
                                           $"on minion: '{minionId}'.");
                        }

                        break;
                    }
                case var _ when tag.StartsWith("nisysmgmt/sysapi/update/", StringComparison.Ordinal):
                    {
                        var minionId = data.Value<string>("id");
                        if (minionId != null)
                        {
                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' Sysapi info changed " +
                                           $"on minion: '{minionId}'.");

                            await OnSysapiInfoChanged(orgId, data);

                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' COMPLETED Sysapi info changed " +
                                           $"on minion: '{minionId}'.");
                        }

                        break;
                    }
                // Progress messages keep the job id inside the nested data entry, while the minion
                // id sits on the outer dictionary; only the nested dictionary is passed on.
                case var _ when tag.StartsWith("salt/minion/pkg_progress", StringComparison.Ordinal):
                    {
                        var processData = data.Value("data");
                        var minionId = data.Value<string>("id");
                        var jobId = processData.Value<string>("jid");
                        if (jobId != null && minionId != null)
                        {
                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' Job: '{jobId}' on " +
                                           $"minion: '{minionId}' is in progress.");

                            await OnJobProgress(orgId, minionId, processData);

                            logger.LogInfo($"Thread: '{Thread.CurrentThread.ManagedThreadId}' COMPLETED Job: '{jobId}' on " +
                                           $"minion: '{minionId}' is in progress.");
                        }

                        break;
                    }
            }
        }

        private Task OnSysapiInfoChanged(string orgId, IDictionary<string, object> data)
        {
            var minionId = data.Value<string>("id");
            var infoData = data.Value("data");
            // The ?. leaves Data null when the message has no outer data entry.
            var info = infoData?.Value<IList<object>>("data");
            return SysapiInfoChanged.InvokeAsync(this, new SysapiInfoChangedEventArgs
            {
                MinionId = minionId,
                OrgId = orgId,
                Data = info,
            });
        }

        private Task OnGrainsChanged(string orgId, IDictionary<string, object> data)
        {
            var minionId = data.Value<string>("id");
            // The grains payload sits two levels down, at data.data.
            var grainsData = data.Value("data").Value("data");
            return GrainsChanged.InvokeAsync(this, new GrainsChangedEventArgs
            {
                MinionId = minionId,
                OrgId = orgId,
                Data = grainsData,
            });
        }

        private Task OnStatusChanged(string orgId, IDictionary<string, object> data)
        {
            var minionId = data.Value<string>("id");
            var status = data.Value("data").Value("data");
            return StatusChanged.InvokeAsync(this, new StatusChangedEventArgs
            {
                MinionId = minionId,
                OrgId = orgId,
                Data = status,
            });
        }


        private Task OnFeedsChanged(string orgId, IDictionary<string, object> data)
        {
            var minionId = data.Value<string>("id");
            // Path and change are read as strings from the top level of the message, the same way
            // the package handler below reads them.
            var path = data.Value<string>("path");
            var change = data.Value<string>("change");
            return FeedsChanged.InvokeAsync(this, new FeedsChangedEventArgs
            {
                MinionId = minionId,
                OrgId = orgId,
                Change = change,
                Path = path
            });
        }

        private Task OnPackagesChanged(string orgId, IDictionary<string, object> data)
        {
            var minionId = data.Value<string>("id");
            var path = data.Value<string>("path");
            var change = data.Value<string>("change");
            return PackagesChanged.InvokeAsync(this, new PackagesChangedEventArgs
            {
                MinionId = minionId,
                OrgId = orgId,
                Change = change,
                Path = path
            });
        }

        protected Task OnMinionsDisconnected(string orgId, IList<object> lostMinions, IDictionary<string, object> data)
        {
            // The message's _stamp value becomes the event timestamp.
            var stamp = data.Value<DateTime>("_stamp");

            // Cast is deferred, so a non-string id throws only when a subscriber enumerates the
            // sequence.
            var lostMinionIds = lostMinions.Cast<string>();
            return MinionsDisconnected.InvokeAsync(this, new MinionsDisconnectedEventArgs(lostMinionIds, stamp, orgId));
        }

        protected Task OnMinionsPresent(string orgId, IList<object> presentMinions, IDictionary<string, object> data)
        {
            var stamp = data.Value<DateTime>("_stamp");

            var presentMinionIds = presentMinions.Cast<string>();
            return MinionsPresent.InvokeAsync(this, new MinionsPresentEventArgs(presentMinionIds, stamp, orgId));
        }

        protected Task OnJobCompleted(string orgId, IDictionary<string, object> data)
        {
            // A return message with no success value, or with a null one, is dropped without
            // raising JobCompleted. This check also ensures that GetJobSuccess below has a value
            // to cast.
            if (!data.TryGetValue("success", out var success) || success == null)
            {
                return Task.CompletedTask;
            }

            var jid = data.Value<string>("jid");
            var id = data.Value<string>("id");
            var metadata = data.Value("metadata");

            // Success, RetCode and Return are each normalized to lists, so single-value and
            // multi-value results have the same shape for subscribers.
            var result = new JobResultData
            {
                Jid = jid,
                Id = id,
                Metadata = metadata,
                Success = GetJobSuccess(data),
                RetCode = GetJobReturnCode(data),
                Return = GetJobReturnData(data),
            };

            return JobCompleted.InvokeAsync(this, new JobCompletedEventArgs {JobResult = result});
        }

        protected Task OnJobProgress(string orgId, string minionId, IDictionary<string, object> data)
        {
            var jid = data.Value<string>("jid");
            // progress_info is passed through unchanged.
            var progressInfo = data.Value("progress_info");

            var progressData = new JobProgressData
            {
                Jid = jid,
                Id = minionId,
                ProgressInfo = progressInfo,
            };

            return JobProgress.InvokeAsync(this, new JobProgressEventArgs {JobProgress = progressData});
        }

        private IList<bool> GetJobSuccess(IDictionary<string, object> data)
        {
            object jobSuccessObject = null;
            // The comparison is true only when the dictionary exists and lacks the key; that case
            // returns an empty list.
            if (data?.TryGetValue("success", out jobSuccessObject) == false)
            {
                return new List<bool>();
            }


            // A list such as [true, false] becomes that list of bools; a scalar true becomes the
            // one-element array [true].
            return jobSuccessObject is IEnumerable<object> jobSuccess ?
                jobSuccess.Cast<bool>().ToList() : new[] { (bool) jobSuccessObject };
        }

        private IList<int> GetJobReturnCode(IDictionary<string, object> data)
        {
            object jobCodeObject = null;
            if (data?.TryGetValue("retcode", out jobCodeObject) == false)
            {
                return new List<int>();
            }

            // Each element goes through Convert.ToInt32, so a list of 0 and 1 stored as longs
            // becomes [0, 1], and a scalar 2 becomes [2].
            return jobCodeObject is IEnumerable<object> jobCode ?
                jobCode.Select(Convert.ToInt32).ToList() :
                new[] {Convert.ToInt32(jobCodeObject)};
        }

        private IList<object> GetJobReturnData(IDictionary<string, object> data)
        {
            object jobReturnObject = null;
            if (data?.TryGetValue("return", out jobReturnObject) == false)
            {
                return new List<object>();
            }

            // Elements stay as objects; a missing key gives an empty list, and a scalar becomes a
            // one-element array.
            return jobReturnObject is IEnumerable<object> jobReturn ? jobReturn.ToList() : new[] {jobReturnObject};
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first return here, so DisposeManagedObjects runs at most once.
            if (_disposed)
                return;

            if (disposing)
                DisposeManagedObjects();
            // Set even when disposing is false, so Disposed becomes true either way.
            _disposed = true;
        }

        /// <summary>
        /// Derived listeners override this to release their own resources; the base has none to
        /// release.
        /// </summary>
        protected virtual void DisposeManagedObjects()
        {}
    }
}
