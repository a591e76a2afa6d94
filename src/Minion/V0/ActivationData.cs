/*
 * Plain data holder pairing license data with an activated flag and a timestamp.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion.V0
{
    public class ActivationData
    {
        public LicenseData License { get; set; }

        public bool Activated { get; set; }

        public DateTime LastUpdatedTimestamp { get; set; }
    }
}
