/*
 * Pairs a minion id with that minion's timestamped activation record.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionActivationPair
    {
        public string MinionId { get; set; }
        public MinionActivation Activation { get; set; }
    }
}
