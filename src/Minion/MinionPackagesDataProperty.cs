/*
 * Timestamped package data: raw attribute maps keyed by package name, and each package's parsed
 * version groups.
 */
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Minion package data property DTO.
    /// </summary>
    public class MinionPackagesDataProperty : MinionBaseTimestampProperty
    {
        public Dictionary<string, Dictionary<string, object>> Data { get; set; }
        public Dictionary<string, VersionGroup[]> PackageVersions { get; set; }
    }
}
