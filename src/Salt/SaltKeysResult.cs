/*
 * Immutable count of pending minion keys, set once through the constructor.
 */
namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    public class SaltKeysResult
    {
        public SaltKeysResult(int pendingCount)
        {
            PendingCount = pendingCount;
        }

        public int PendingCount { get; }
    }
}
