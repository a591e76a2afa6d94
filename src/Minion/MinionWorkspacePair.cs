/*
 * Immutable-by-convention pairing of a minion id with a workspace; both values are set from the
 * constructor and remain settable.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionWorkspacePair
    {
        public MinionWorkspacePair(string minionId, string workspace)
        {
            MinionId = minionId;
            Workspace = workspace;
        }

        public string MinionId { get; set; }
        public string Workspace { get; set; }
    }
}
