/*
 * A timestamped activation record whose payload is a MinionActivationData.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionActivation : MinionBaseTimestampProperty
    {
        public MinionActivationData Data { get; set; }
    }
}
