/*
 * Activation payload: a flag for whether the minion is activated, plus the license name and
 * version as plain strings.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionActivationData
    {
        public bool Activated { get; set; }
        public string LicenseName { get; set; }
        public string LicenseVersion { get; set; }
    }
}
