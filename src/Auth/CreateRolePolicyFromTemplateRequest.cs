using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Auth
{
    /// <summary>
    /// Request to create role permissions for given templating permissions.
    /// Permissions are created automatically based on the templated ID. There is no "permissions" member
    /// in the create role request.
    /// </summary>
    public class CreateRolePolicyFromTemplateRequest
    {
        // The type to use for role permissions.
        private const string RolePolicyType = "role";

        /// <summary>
        /// Gets the name to identify the created role policy.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the ID of the templating role to use for permissions.
        /// </summary>
        public string TemplateId { get; }

        /// <summary>
        /// Gets the workspace associated with the role policy ID's.
        /// </summary>
        public string Workspace { get; }

        /// <summary>
        /// Gets the type to identify the permissions as being for roles.
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// Gets optional properties for role policies.
        /// </summary>
        public IDictionary<string, string> Properties { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateRolePolicyFromTemplateRequest"/> class.
        /// The name should be linked to the SLO so that permissions are not reused for multiple software optionals.
        /// </summary>
        /// <param name="name">Name for role permissions.</param>
        /// <param name="templateId">Implicit templated permissions to create permissions for.</param>
        /// <param name="workspace">Workspace the property association with.</param>
        public CreateRolePolicyFromTemplateRequest(string name, string templateId, string workspace)
        {
            Name = name;
            TemplateId = templateId;
            Workspace = workspace;
            // Always "role". Callers cannot choose another policy type.
            Type = RolePolicyType;
            // Always empty, so properties are serialized as an empty object.
            Properties = new Dictionary<string, string>(0);
        }
    }
}
