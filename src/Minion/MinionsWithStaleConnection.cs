/*
 * Holds two sets of minion ids: the ones to mark as connected and the ones to mark as
 * disconnected.
 */
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionsWithStaleConnection
    {
        /// <summary>
        /// The sequences are stored as given, not materialized, so a deferred LINQ query is
        /// re-evaluated on each enumeration.
        /// </summary>
        public MinionsWithStaleConnection(IEnumerable<string> minionsThatShouldBeMarkedAsConnected, IEnumerable<string> minionsThatShouldBeMarkedAsDisconnected)
        {
            ToBeMarkedAsConnected = minionsThatShouldBeMarkedAsConnected;
            ToBeMarkedAsDisconnected = minionsThatShouldBeMarkedAsDisconnected;
        }

        public IEnumerable<string> ToBeMarkedAsConnected { get; }

        public IEnumerable<string> ToBeMarkedAsDisconnected { get; }
    }
}
