/*
 * Polls a Salt API address to track whether the Salt master is reachable, and on a second schedule
 * pulls batches of events from the events service, passes each one to the base class's HandleEvent
 * and acknowledges it. ListenForEvents must run first: it starts the base listener, makes one
 * connection check, then creates two repeating timers whose ticks push work onto the thread pool.
 * Retrieval uses a session key built from the whitelisted API key and a fixed system-event policy.
 * The timers and the HTTP client belong to this class and are released in DisposeManagedObjects.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemsManagementService.Infrastructure.Events;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class EventsSaltListener : SaltListenerBase
    {
        private Timer _saltApiConnectionTimer;

        private Timer _retrieveEventsTimer;

        /// <summary>
        /// Used only for the reachability probe, where the response status alone decides the
        /// connection state.
        /// </summary>
        private HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Count passed to every events-service retrieval; nothing in this class changes it.
        /// </summary>
        private int _eventsCount = 50;

        private readonly ISaltClient _saltClient;

        private readonly IEventsServiceClient _eventsClient;

        private readonly IUserServicesClient _userServicesClient;

        private readonly string _whitelistedApiKey;

        private readonly TimeSpan _saltApiCheckPollingInterval;

        private readonly TimeSpan _retrieveEventsPollingInterval;

        /// <summary>
        /// Set to true only by a successful probe. A non-success status or a caught request failure
        /// sets it back to false.
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// 1 while a retrieval runs, so that timer ticks in the meantime start no other one.
        /// </summary>
        private int _isRetrievingEvents;

        private readonly ILogger _logger;

        public override bool IsConnected => _isConnected;

        /// <summary>
        /// Policy attached to every session key request: the system-event Read and Update actions,
        /// with wildcards for the other two arguments.
        /// </summary>
        private static readonly AuthPolicy[] _policies = new[]
        {
            new AuthPolicy(
                new[]
                {
                    new AuthStatement(
                        new[] {"system-event:Read", "system-event:Update"},
                        new[] {"*"},
                        "*")
                })
        };

        /// <summary>
        /// The whitelisted API key goes to the base class and is also kept here for session key
        /// requests. Both polling intervals arrive in milliseconds, so a setting of 5000 becomes a
        /// five-second TimeSpan.
        /// </summary>
        public EventsSaltListener(ISaltClient saltClient, IEventsServiceClient eventsClient,
            IUserServicesClient userServicesClient, ISettingsProvider settingsProvider, ILogger logger)
            : base(userServicesClient, settingsProvider.WhitelistedApiKey)
        {
            _saltClient = saltClient;
            _eventsClient = eventsClient;
            _userServicesClient = userServicesClient;
            _whitelistedApiKey = settingsProvider.WhitelistedApiKey;
            _logger = logger;

            _saltApiCheckPollingInterval =
                TimeSpan.FromMilliseconds(settingsProvider.SaltApiConnectionCheckerPollingIntervalMs);
            _retrieveEventsPollingInterval =
                TimeSpan.FromMilliseconds(settingsProvider.EventsRetrievalPollingIntervalMs);
        }

        private async Task CheckSaltApiConnection()
        {
            var saltApiUrl = _saltClient.SaltApiBaseAddress;

            try
            {
                using var result = await _httpClient.GetAsync(new Uri(saltApiUrl));

                if (result.IsSuccessStatusCode)
                {
                    // Only the check that flips the flag raises the event, also when checks overlap.
                    if (!System.Threading.Interlocked.Exchange(ref _isConnected, true))
                    {
                        await OnSaltApiConnected();
                        _logger.LogInfo("[EventsSaltListener] Connected to salt master.");
                    }
                }
                else
                {
                    _isConnected = false;
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException ||
                                      e is InvalidOperationException)
            {
                _isConnected = false;
            }

            // Because of this delay, each check's task finishes one polling interval after its
            // request, so the first check in ListenForEvents holds up that call for the same time.
            await Task.Delay(_saltApiCheckPollingInterval);
        }

        public override async Task ListenForEvents()
        {
            await base.ListenForEvents();

            // Awaited once so that IsConnected holds the result of a real probe before the timers
            // start.
            await CheckSaltApiConnection();

            _saltApiConnectionTimer = new Timer(_saltApiCheckPollingInterval.TotalMilliseconds);
            _saltApiConnectionTimer.Elapsed += OnSaltApiCheckerTimerElapsed;
            _saltApiConnectionTimer.Enabled = true;

            // Retrieval ticks do not look at IsConnected, so they run whether or not the last
            // probe succeeded.
            _retrieveEventsTimer = new Timer(_retrieveEventsPollingInterval.TotalMilliseconds);
            _retrieveEventsTimer.Elapsed += OnRetrieveEventsTimerElapsed;
            _retrieveEventsTimer.Enabled = true;
        }

        private void OnSaltApiCheckerTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The tick does not wait for the check, so a check that takes longer than the interval
            // overlaps the next one.
            Task.Run(CheckSaltApiConnection);
        }

        /// <summary>
        /// A tick is skipped while the previous retrieval still runs, so a batch that is not yet
        /// acknowledged is not fetched and handled again. A failed retrieval is logged.
        /// </summary>
        private void OnRetrieveEventsTimerElapsed(object sender, ElapsedEventArgs e)
        {
            if (System.Threading.Interlocked.CompareExchange(ref _isRetrievingEvents, 1, 0) != 0)
            {
                return;
            }

            Task.Run(async () =>
            {
                try
                {
                    await RetrieveEvents();
                }
                catch (Exception ex)
                {
                    _logger.LogError($"[EventsSaltListener] Error while retrieving events: '{ex}'");
                }
                finally
                {
                    System.Threading.Interlocked.Exchange(ref _isRetrievingEvents, 0);
                }
            });
        }

        private async Task RetrieveEvents()
        {
            // A session key is requested on each retrieval, and the request asks for caching.
            var key = await GetSessionKey(SystemLinkOrgId);
            var eventsResponse = await _eventsClient.RetrieveEvents(SystemLinkOrgId, key,
                _eventsCount);
            // A null response or a null event list ends the retrieval with no events handled.
            if (eventsResponse != null && eventsResponse.Events != null)
            {
                _logger.LogInfo($"Retrieved events count: {eventsResponse.Events.Count()}");
                // The events are handled concurrently, and the retrieval ends only when every one
                // is handled and acknowledged.
                await Task.WhenAll(eventsResponse.Events.Select(async @event =>
                {
                    string tag = null;
                    try
                    {
                        var data = JsonUtilities.DeserializeCustomObject(@event.Data);
                        // The tag is set only after deserialization succeeds, so a payload that
                        // fails to deserialize is logged with an empty tag.
                        tag = @event.Name;
                        await HandleEvent(tag, @event.OrgId, data, _logger);
                        // An event is acknowledged only after HandleEvent returns. If
                        // deserialization, handling or the acknowledgement throws, the error is
                        // logged and the other events continue.
                        await _eventsClient.AcknowledgeEvent(@event.OrgId, key, @event.Id);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(
                            $"Error while handling message with tag '{tag}' from events service: '{ex}'");
                    }
                }));
                _logger.LogInfo($"Done handling retrieved events");
            }
        }

        private async Task<string> GetSessionKey(string orgId)
        {
            // The request carries the organization id, asks for caching and attaches the fixed
            // system-event policy; only the returned Secret is used.
            var sessionKeyRequest = new CreateSessionKeyRequest.Builder()
                .WithOrgId(orgId)
                .WithCaching(true)
                .WithPolicies(_policies)
                .Build();
            var response = await _userServicesClient.CreateSessionKeyAsync(_whitelistedApiKey, sessionKeyRequest);
            return response.Secret;
        }

        /// <summary>
        /// Null-conditional disposal lets this run before ListenForEvents has created the timers.
        /// Disposing a timer stops further ticks but does not stop a task that has already started.
        /// </summary>
        protected override void DisposeManagedObjects()
        {
            _httpClient?.Dispose();
            _httpClient = null;

            _saltApiConnectionTimer?.Dispose();
            _saltApiConnectionTimer = null;

            _retrieveEventsTimer?.Dispose();
            _retrieveEventsTimer = null;
        }
    }
}
