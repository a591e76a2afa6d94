/*
 * Event payload that names a minion and its org, lists which updatable properties changed, and
 * optionally gives a new connection state.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionUpdatedEventArgs : EventArgs
    {
        public string MinionId { get; set; }
        public string OrgId { get; set; }
        public List<UpdatableMinionProperty> UpdatedFields { get; set; }
        /// <summary>
        /// Nullable, so null means the connection state is not part of this update.
        /// </summary>
        public MinionState? NewConnectionState { get; set; }
    }
}
