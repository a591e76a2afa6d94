/*
 * Holds a single integer version. Clone returns a new entry with the same number, so changing the
 * copy leaves the original unchanged.
 */
using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Version
{
    public class VersionEntry : ICloneable
    {
        public VersionEntry(int version) => Version = version;

        public int Version { get; set; }

        public object Clone() => new VersionEntry(Version);
    }
}
