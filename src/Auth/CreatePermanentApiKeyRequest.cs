using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Auth
{
    /// <summary>
    /// Request to create a API Key that never expires.
    /// </summary>
    public class CreatePermanentApiKeyRequest
    {
        /// <summary>
        /// Gets the name of the permanent API key. Name must be unique and cannot be a UUID format string.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the array of role policy ID's to associate with this permanent API key.
        /// Only role policies are supported for permanent API keys.
        /// </summary>
        public IEnumerable<string> PolicyIds { get; }

        /// <summary>
        /// Gets the workspace associated with the role policy ID's.
        /// </summary>
        public string DefaultWorkspace { get; }

        /// <summary>
        /// Gets a dictionary of attributes that can be applied to the  permanent API key.
        /// </summary>
        public IDictionary<string, string> Properties { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CreatePermanentApiKeyRequest"/> class.
        /// </summary>
        /// <param name="name">API key name.</param>
        /// <param name="policyIds">List of role policy IDs.</param>
        /// <param name="defaultWorkspace">Default workspace for API key.</param>
        /// <param name="properties">Optional properties for API key.</param>
        public CreatePermanentApiKeyRequest(string name, IEnumerable<string> policyIds, string defaultWorkspace, IDictionary<string, string> properties = null)
        {
            Name = name;
            PolicyIds = policyIds;
            DefaultWorkspace = defaultWorkspace;
            // Null properties become an empty dictionary, so the serialized request always carries
            // an object instead of null.
            Properties = properties ?? new Dictionary<string, string>(0);
        }
    }
}
