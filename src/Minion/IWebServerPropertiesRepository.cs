using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Manages the entire lifetime of stored web server properties.
    /// </summary>
    /// <remarks>
    /// <para>Stored web server properties come from a static source. It is up to the user to provide us these properties
    /// on first deployment.</para>
    /// <para>Once the user provides these properties on first deployment, they are stored in MongoDB.</para>
    /// <para>On subsequent deployments/upgrades, the user should not need to worry about reentering stored properties.
    /// Since persistence is provided by MongoDB, this should be automatic - i.e., no assistance from user is necessary.</para>
    /// </remarks>
    public interface IWebServerPropertiesRepository
    {
        /// <summary>
        /// Stores the web server address and certificate given on first deployment, so later
        /// deployments and upgrades can reuse them without the user re-entering them.
        /// </summary>
        void SetInitialWebServerProperties(Uri webServerUri, string certificate);
        /// <summary>
        /// Replaces the stored web server address and certificate with new values.
        /// </summary>
        void UpdateWebServerProperties(Uri webServerUri, string certificate);
    }
}
