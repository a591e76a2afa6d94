/*
 * Keeps a server-sent events stream open to the salt API and passes every received message to the
 * base class's tag dispatch. ListenForEvents first lets the base resolve the org id, then retries
 * TryConnect forever on HTTP failures. TryConnect fetches a token, replaces any previous stream,
 * subscribes to messages and disconnects, then raises Connected. A disconnect calls Reconnect,
 * which re-enters ListenForEvents unless the listener was disposed, so the cycle repeats for the
 * object's lifetime. Each message is parsed and handled on its own thread-pool task.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using NationalInstruments.SystemLink.Auth;
using NationalInstruments.SystemLink.Logging;
using NationalInstruments.SystemsManagementService.EvtSource;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;
using Polly;
using Polly.Retry;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class SSESaltListener : SaltListenerBase
    {
        /// <summary>
        /// Caps the backoff exponent, so waits grow to 2, 4, 8, 16 and 32 seconds and then stay at
        /// 32.
        /// </summary>
        private const int MaxBackoffExponent = 5;
        private readonly ISaltSettings _settings;
        private volatile EventSourceReader _sseClient;
        private readonly IUserServicesClient _userServicesClient;
        private readonly string _whitelistedApiKey;
        private readonly ILogger _logger;
        private readonly ISaltClient _saltClient;
        /// <summary>
        /// Set true once a stream starts and false on disconnect; exposed through IsConnected.
        /// </summary>
        private bool _isConnected;
        public override bool IsConnected => _isConnected;
        private volatile object _sseClientLock = new object();
        private readonly HttpClient _httpClient = new HttpClient();

        public SSESaltListener(ISaltSettings saltSettings, ILogger logger, ISaltClient saltClient,
            IUserServicesClient userServicesClient, ISettingsProvider settings) : base(userServicesClient, settings.WhitelistedApiKey)
        {
            _settings = saltSettings;
            _logger = logger;
            _saltClient = saltClient;
            _userServicesClient = userServicesClient;
            _whitelistedApiKey = settings.WhitelistedApiKey;
        }

        public override async Task ListenForEvents()
        {
            await base.ListenForEvents();
            var retryPolicy = GetConnectRetryPolicy(_settings, _logger);
            // Retries forever, but only on HttpRequestException; any other failure ends the
            // attempt and escapes to the caller, or is logged by Reconnect.
            await retryPolicy.ExecuteAsync(() => TryConnect());
        }

        /// <summary>
        /// Handles only HttpRequestException and never gives up; each wait comes from
        /// GetNextWaitTimespan with Polly's 1-based attempt number.
        /// </summary>
        public static AsyncRetryPolicy GetConnectRetryPolicy(ISaltSettings settings, ILogger logger)
        {
            return Policy.Handle<HttpRequestException>()
                .WaitAndRetryForeverAsync(
                    retryAttempt => GetNextWaitTimespan(settings, retryAttempt));
        }

        /// <summary>
        /// With backoff on, attempt 3 waits 2^3 = 8 seconds and attempt 7 waits 2^min(7,5) = 32
        /// seconds; with backoff off, every wait is 3 seconds.
        /// </summary>
        private static TimeSpan GetNextWaitTimespan(ISaltSettings settings, int retryAttempt)
        {
            if (settings.ExponentialBackOffRetry)
            {
                return TimeSpan.FromSeconds(Math.Pow(2, Math.Min(retryAttempt, MaxBackoffExponent)));
            }
            return TimeSpan.FromSeconds(3);
        }

        private async Task TryConnect()
        {
            // Fetched on every attempt, so each new stream gets a fresh token in its URL.
            var eventsUrl = await GetSaltApiSseEventsUrl();
            // A listener disposed while the token was fetched opens no new stream.
            if (Disposed)
            {
                return;
            }

            // Drops the old reader first, so a reconnect does not leave the previous stream
            // running alongside the new one.
            DisposeSSEClient();
            _sseClient = new EventSourceReader(new Uri(eventsUrl));
            // Handlers are attached before Start, so they are in place when the stream begins
            // delivering.
            _sseClient.MessageReceived += MessageReceived;
            _sseClient.Disconnected += Reconnect;
            _sseClient.Start();
            _isConnected = true;
            _logger.LogInfo("[SSESaltListener] Connected to salt master. Listening for events...");
            // Awaited inside the retry policy, so an HttpRequestException thrown by a Connected
            // subscriber makes the policy run a whole new connect attempt.
            await OnSaltApiConnected();
        }

        private async Task<string> GetSaltApiSseEventsUrl()
        {
            string token = await _saltClient.GetToken();
            return _saltClient.SaltApiBaseAddress + "/events/?token=" + token;
        }

        /// <summary>
        /// Async void because it is an event handler, so a failed reconnect is logged here, as no
        /// caller observes it. It also re-runs the org lookup from the base before reconnecting.
        /// </summary>
        private async void Reconnect(object sender, DisconnectEventArgs args)
        {
            // Once disposed, only logs the drop and returns, so disposal does not start a new
            // connection.
            if (Disposed)
            {
                _logger.LogInfo($"[SaltClient] Disconnected from salt master");
                _logger.LogDebug($"[{nameof(SaltClient)}] Disconnection error: {args.Exception}");
                return;
            }

            _logger.LogInfo($"[SaltClient] Disconnected from salt master. Reconnecting...");
            _logger.LogDebug($"[{nameof(SaltClient)}] Disconnection error: {args.Exception}");
            // Cleared before reconnecting, so IsConnected stays false for the whole retry period,
            // which has no limit because the policy never gives up.
            _isConnected = false;
            try
            {
                await ListenForEvents();
            }
            catch (Exception ex)
            {
                _logger.LogError($"[SSESaltListener] Reconnecting to salt master failed: '{ex}'");
            }
        }

        private void MessageReceived(object sender, EventSourceMessageEventArgs args)
        {
            // Task.Run returns at once, so the reader is not held up by handling; messages are
            // therefore handled concurrently and may finish out of order.
            Task.Run(async () =>
            {
                // Declared outside the try so that the error log can name the tag whenever parsing
                // got far enough to read it.
                string tag = null;
                try
                {
                    var msg = args.Message.DeserializeCustomObject();
                    var data = msg.Value("data");
                    tag = msg.Value<string>("tag");
                    // Events without an orgId fall back to the org id that ListenForEvents
                    // resolved.
                    var orgId = data.Value<string>("orgId") ?? SystemLinkOrgId;         
                    await HandleEvent(tag, orgId, data, _logger);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Error while handling message with tag '{tag}' from salt-api: '{ex}'");
                }
            });
        }

        protected override void DisposeManagedObjects()
        {
            DisposeSSEClient();
            _httpClient?.Dispose();
        }

        private void DisposeSSEClient()
        {
            // The unlocked null check skips locking when there is nothing to dispose; the ?.
            // inside the lock covers a concurrent call that cleared the field first.
            if (_sseClient != null)
            {
                lock (_sseClientLock)
                {
                    _sseClient?.Dispose();
                    _sseClient = null;
                }
            }
        }
    }
}
