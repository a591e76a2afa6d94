/*
 * Shared constant: a fixed 90-second span named as the minion healthy period.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public static class MinionConnectionConstants
    {
        public static readonly TimeSpan MinionHealthyPeriod = TimeSpan.FromSeconds(90);
    }
}
