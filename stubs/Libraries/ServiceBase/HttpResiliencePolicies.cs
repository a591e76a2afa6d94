// Stand-in for the outside service-base library (NationalInstruments.SystemLink.ServiceBase):
// the HTTP retry policies, handed on to Polly 7.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using NationalInstruments.SystemLink.Logging;
using Polly;
using Polly.Retry;

namespace NationalInstruments.SystemLink.ServiceBase
{
    /// <summary>
    /// Retries failed HTTP calls: an HttpRequestException or a response whose status is worth
    /// retrying. After the last retry the last response is returned as it is.
    /// </summary>
    public class HttpResiliencePolicies
    {
        private static readonly int[] StatusCodesWorthRetrying = { 408, 429, 500, 502, 503, 504 };

        public AsyncRetryPolicy<HttpResponseMessage> GetWaitAndRetryPolicy(int retryCount, Uri uri, ILogger logger)
        {
            var statusCodes = GetHttpStatusCodesWorthRetrying();
            return Policy
                .Handle<HttpRequestException>()
                .OrResult<HttpResponseMessage>(response => statusCodes.Contains((int)response.StatusCode))
                .WaitAndRetryAsync(
                    GetSleepDurations(retryCount),
                    (outcome, wait, attempt, _) => logger?.LogWarning(
                        $"Retry {attempt} of {retryCount} for {uri} in {wait.TotalMilliseconds} ms: " +
                        (outcome.Exception?.Message ?? $"status {(int)outcome.Result.StatusCode}")));
        }

        protected virtual int[] GetHttpStatusCodesWorthRetrying()
        {
            return StatusCodesWorthRetrying;
        }

        /// <summary>
        /// Waits double from 100 ms: 100, 200, 400 ms and so on.
        /// </summary>
        protected virtual IEnumerable<TimeSpan> GetSleepDurations(int retryCount)
        {
            return Enumerable.Range(0, retryCount).Select(i => TimeSpan.FromMilliseconds(100 * Math.Pow(2, i)));
        }
    }
}
