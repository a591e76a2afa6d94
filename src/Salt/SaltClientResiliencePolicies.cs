/*
 * Retry settings for salt-api calls built on HttpResiliencePolicies: 404 is retried along with the
 * base class's status codes, and waits follow a decorrelated jitter backoff from an initial delay
 * that is 100 ms unless one is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.SystemLink.ServiceBase;
using Polly.Contrib.WaitAndRetry;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class SaltClientResiliencePolicies : HttpResiliencePolicies
    {
        private TimeSpan _initialWaitDuration;

        public SaltClientResiliencePolicies() : this(TimeSpan.FromMilliseconds(100))
        {
        }

        public SaltClientResiliencePolicies(TimeSpan initialWaitDuration)
        {
            _initialWaitDuration = initialWaitDuration;
        }

        protected override int[] GetHttpStatusCodesWorthRetrying()
        {
            return base.GetHttpStatusCodesWorthRetrying().Concat(new[] { 404 }).ToArray();
        }

        /// <summary>
        /// DecorrelatedJitterBackoffV2 yields retryCount randomized delays that grow from
        /// _initialWaitDuration.
        /// </summary>
        protected override IEnumerable<TimeSpan> GetSleepDurations(int retryCount)
        {
            return Backoff.DecorrelatedJitterBackoffV2(_initialWaitDuration, retryCount);
        }
    }
}
