namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Data structure keeping track of the state of a minion.
    /// </summary>
    public enum MinionState
    {
        /// <summary>
        /// Minion has been activated but no connection request has since completed successfully 
        /// </summary>
        ACTIVATED_WITHOUT_CONNECTION = -2,

        /// <summary>
        /// minion is approved, but no grains and key are known.
        /// this is the state we expect the minion to be in if it was connected, then activated, but the activate didn't obtain grains
        /// </summary>
        APPROVED = -1,

        /// <summary>
        /// minion is disconnected, and no refresh is in progress
        /// </summary>
        DISCONNECTED = 0,

        /// <summary>
        /// minion is disconnected, but we are waiting for a refresh due to data being stale
        /// </summary>
        CONNECTED_REFRESH_PENDING = 1,

        /// <summary>
        /// minion is connected
        /// </summary>
        CONNECTED = 2,

        /// <summary>
        /// Connection refresh request failed for the minion
        /// </summary>
        CONNECTED_REFRESH_FAILED = 3,
    }
}
