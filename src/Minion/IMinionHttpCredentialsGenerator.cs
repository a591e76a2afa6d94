/*
 * Contract for creating HTTP credentials for a minion in an org and workspace, returning a bool,
 * and for deleting permanent API keys of minions being removed. It exposes the web server Uri, its
 * certificate and an override flag, with an event for property changes. HttpCredentialsStatus has
 * two values.
 */
using NationalInstruments.SystemLink.ServiceBase;
using Polly;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public enum HttpCredentialsStatus
    {
        NotGenerating,
        Generating
    }

    public interface IMinionHttpCredentialsGenerator
    {
        event EventHandler WebServerPropertiesChanged;

        Uri WebServerUri { get; }

        string WebServerCertificate { get; }

        bool UriIsOverridden { get; }

        Task<bool> GenerateHttpCredentials(string orgId, string minionId, string workspace);

        Task DeletePermanentApiKeys(string orgId, IEnumerable<string> minionIdsToBeRemoved);
    }
}
