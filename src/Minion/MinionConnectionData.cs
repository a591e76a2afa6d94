/*
 * Connection payload that holds only the minion's MinionState value.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionConnectionData
    {
        public MinionState State { get; set; }
    }
}
