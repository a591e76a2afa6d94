/*
 * Plain settings record with a server URI, a flag for whether that URI is overridden, a server
 * certificate string and a minion workspace. The constructor fills all four, and each stays
 * settable afterwards.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class PillarConfigurationEntry
    {
        public PillarConfigurationEntry(Uri serverUri, bool uriIsOverridden, string serverCertificate, string minionWorkspace)
        {
            ServerUri = serverUri;
            UriIsOverridden = uriIsOverridden;
            ServerCertificate = serverCertificate;
            MinionWorkspace = minionWorkspace;
        }

        public Uri ServerUri { get; set; }
        public bool UriIsOverridden { get; set; }
        public string ServerCertificate { get; set; }
        public string MinionWorkspace { get; set; }
    }
}
