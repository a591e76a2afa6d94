/*
 * Holds an older-format group record with its names, ids, type, parent and update time, and copies
 * it through Clone.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Groups.V0
{
    public class GroupEntry :
        ICloneable
    {
        /// <summary>
        /// Only Name and Id are set here; Gid, Type, ParentGid and the timestamp keep their
        /// defaults until assigned.
        /// </summary>
        public GroupEntry(string name, string id)
        {
            Name = name;
            Id = id;
        }

        public string Id { get; set; }

        public string Gid { get; set; }

        public string Name { get; set; }

        public DateTime LastUpdatedTimestamp { get; set; }

        public int Type { get; set; }

        public string ParentGid { get; set; }

        public object Clone()
        {
            // Every property is a string, int or DateTime, so this member-wise copy shares no
            // mutable state with the source.
            return new GroupEntry(Name, Id)
            {
                Gid = Gid,
                LastUpdatedTimestamp = LastUpdatedTimestamp,
                Type = Type,
                ParentGid = ParentGid
            };
        }
    }
}
