/*
 * Holds a group's organization, name, generated id and update time for storage under the element
 * names set by the registrar.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Groups
{
    // Represents a Group object in the SMS Database.
    public class GroupEntry
    {
        public GroupEntry(string orgId, string name)
        {
            OrgId = orgId;
            Name = name;
            // Each construction draws a new GUID string as the id.
            Id = Guid.NewGuid().ToString();
            LastUpdatedTimestamp = DateTime.Now;
        }

        public string Id { get; set; }

        public string OrgId { get; set; }

        public string Name { get; set; }

        public DateTime LastUpdatedTimestamp { get; set; }
    }
}
