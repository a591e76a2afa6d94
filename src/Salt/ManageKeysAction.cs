namespace NationalInstruments.SystemsManagementService.Infrastructure.Salt
{
    /// <summary>
    /// Deonotes which action we will be taking on keys for our manage keys method. These correspond to those
    /// provided by salt.
    /// </summary>
    public enum ManageKeysAction
    {
        /// <summary>
        /// Adds unapproved keys, or unrejects against the desired minions keys if they match the provided keys
        /// </summary>
        Accept = 0,

        /// <summary>
        /// Sets the given minion keys to be rejected against any minion that has not been accepted, the same applies for
        /// any minion who has previously had their minion key accepted
        /// </summary>
        Reject = 1,

        /// <summary>
        /// Removes keys from the list of approved, rejected and unrejected keys
        /// </summary>
        Delete = 2,

        /// <summary>
        /// Manages approval of minion keys by, calling Accept to approve keys and then activating the said minions.
        /// </summary>
        ActivateAccept = 3,
    }
}
