/*
 * Builds a version-group map from raw package data, escaping dots in package names for use as
 * MongoDB keys; a null input gives null.
 */
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public static class MinionPackagesDataPropertyHelpers
    {
        public static Dictionary<string, VersionGroup[]> BuildPackageVersionsDictionary(Dictionary<string, Dictionary<string, object>> packages)
        {
            return packages?.ToDictionary(package => EscapeMongoKey(package.Key), package =>
            {
                // A package without a version entry maps to null; a version value that is not a
                // string throws on the cast.
                return package.Value.TryGetValue("version", out var packageVersion)
                    ? VersionGroupExtractor.Extract((string)packageVersion).ToArray()
                    : null;
            });
        }

        public static string EscapeMongoKey(string key)
        {
            return key.Replace(".", "\\u002e");
        }
    }
}
