/*
 * Request model that pairs a minion Id and Key with the ManageKeysAction to apply and a workspace.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class MinionKeyActionRequestModel
    {
        public string Id { get; set; }
        public ManageKeysAction Action { get; set; }
        public string Key { get; set; }
        public string Workspace { get; set; }
    }
}
